/*
 * Drives a WiX Burn bootstrapper application. It subscribes to the engine's detect, plan, apply
 * and execute events and turns them into bindable state for the UI: SetupState, LaunchAction,
 * progress, the current package and stage, and the error code. Detection picks the launch action
 * from the main package's state and flags downgrades. When the display mode is neither Passive nor
 * Full, DetectComplete plans on its own; otherwise ExecutePlan starts planning, and PlanComplete
 * calls Apply. Cancel only sets a flag that later progress handlers turn into cancel or abort
 * results, and UI updates go through RunOnUIThread onto ManagedBA's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using Newtonsoft.Json;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using SetupServerBootsrapGui.Bootstrapper;
using SetupServerBootsrapGui.Helpers;
using SetupServerBootsrapGui.ViewModels;
using SetupServerBootsrapGui.Utils;
using SetupServerBootsrapGui.Views;

namespace SetupServerBootsrapGui.Bootstrap
{
    /// <summary>
    /// Bindable properties with backing fields are assigned through RaisePropertyChanged from the
    /// NotifyObject base, so views bound to them follow each step of the installer.
    /// </summary>
    public class BootstrapperSession : NotifyObject
    {
        /// <summary>
        /// Holds the bundle's package list. The execute handlers look up display names in it, and
        /// the MSI progress handler uses its length as the denominator of the overall percentage.
        /// </summary>
        private BootstrapperBundleData bootstrapperBundleData = new BootstrapperBundleData();

        /// <summary>
        /// Engine wrapper whose events are wired in the constructor; every engine call, variable
        /// read and log line in this class goes through it.
        /// </summary>
        internal readonly Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication Bootstrapper;


        /// <summary>
        /// The Error handler is attached first, then the state starts at Prepare, and only then are
        /// the remaining engine events wired, so detection sees a defined starting state.
        /// </summary>
        public BootstrapperSession(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication bootstrapper)
        {
            this.Bootstrapper = bootstrapper;

            // Any engine error is logged and marks the exit result as Cancel; SetupState is left
            // as it is here and is settled later by the detect or apply handlers.
            this.Bootstrapper.Error += (_, e) =>
            {
                this.LogEvent("ERROR", e);
                this.SetupExitState = Result.Cancel;
            };

            this.SetupState = SetupState.Prepare;

            this.InitBootstrapEvents();
            this.InitBootstrapResource();
        }


        /// <summary>
        /// True only when the display mode is neither Passive nor Full, for example None. This is
        /// the same condition under which DetectComplete plans automatically and ApplyComplete
        /// closes after an uninstall.
        /// </summary>
        public bool IsPassiveMode
        {
            get => (this.Bootstrapper.Command.Display != Display.Passive) && (this.Bootstrapper.Command.Display != Display.Full);
        }

        private Result setupExitState;
        public Result SetupExitState
        {
            get => this.setupExitState;
            set => this.RaisePropertyChanged(ref this.setupExitState, value);
        }

        private SetupState setupState;
        public SetupState SetupState
        {
            get => this.setupState;
            set => this.RaisePropertyChanged(ref this.setupState, value);
        }

        /// <summary>
        /// Chosen during detection from the main package's state (Absent gives Install, Present
        /// gives Uninstall), then used by CurrentAction, the Can* properties and Plan.
        /// </summary>
        public LaunchAction LaunchAction { get; set; }

        public bool CanInstall
        {
            // Becomes false once ApplyBegin moves SetupState to Install, so a bound install
            // command is disabled while the engine is applying.
            get => (this.LaunchAction == LaunchAction.Install && this.SetupState != SetupState.Install);
        }

        public bool CanUninstall
        {
            get => (this.LaunchAction == LaunchAction.Uninstall && this.SetupState != SetupState.Install);
        }

        public bool CanCancel
        {
            // Stays true until Cancel sets the flag; nothing in this class resets it.
            get => !this.isCancelled;
        }


        private bool isSkipWelcome;
        public bool IsSkipWelcome
        {
            get => this.isSkipWelcome;
            set => this.RaisePropertyChanged(ref this.isSkipWelcome, value);
        }

        private string currentPackage;
        public string CurrentPackage
        {
            get => this.currentPackage;
            set => this.RaisePropertyChanged(ref this.currentPackage, value);
        }

        /// <summary>
        /// Raised from the ExecuteBegin handler just before the engine starts running packages,
        /// passing this session to subscribers.
        /// </summary>
        public event Action<BootstrapperSession> BeforeInstall;

        /// <summary>
        /// Set from the detect status, the apply status, or the fixed code used for a downgrade;
        /// zero means no error.
        /// </summary>
        public int ErrorCode { get; set; }


        /// <summary>
        /// Empty for a zero code; any other code is turned into text by the WinError helper.
        /// </summary>
        public string ErrorMessage 
        {
            get
            {
                if (this.ErrorCode == 0)
                    return string.Empty;

                return WinError.FormatMessage(1049, this.ErrorCode);
            }
        }

        /// <summary>
        /// Builds a status label from the pair SetupState × LaunchAction. For example, Finish with
        /// Install yields the install-completed label. Any pair not listed, such as Install with
        /// Cache, falls through to an empty string.
        /// </summary>
        public string CurrentAction
        {
            get
            {
                switch (SetupState)
                {
                    case SetupState.Install:
                        {
                            switch (LaunchAction)
                            {
                                case LaunchAction.Install:
                                    return "Установка";

                                case LaunchAction.Uninstall:
                                    return "Удаление";

                                case LaunchAction.Repair:
                                    return "Восстановление";
                            }
                            break;
                        }
                    // Both failure states share one set of labels. Unknown still gets a generic
                    // error label, because a failed detect can happen before any action has been
                    // chosen.
                    case SetupState.FailedOnOtherReason:
                    case SetupState.FailedOnDowngrade:
                        {
                            switch (LaunchAction)
                            {
                                case LaunchAction.Cache:
                                case LaunchAction.Modify:
                                    break;

                                case LaunchAction.Install:
                                    return "Ошибка установки";

                                case LaunchAction.Uninstall:
                                    return "Ошибка Удаления";

                                case LaunchAction.Repair:
                                    return "Ошибка Восстановления";

                                case LaunchAction.Unknown:
                                    return "Ошибка";
                            }
                            break;
                        }

                    // Prepare returns directly from every branch; the default case covers actions
                    // other than the three named ones.
                    case SetupState.Prepare:
                        {
                            switch (LaunchAction)
                            {
                                case LaunchAction.Install:
                                    return "Подготовка к Установке";

                                case LaunchAction.Uninstall:
                                    return "Подготовка к Удалению";

                                case LaunchAction.Repair:
                                    return "Подготовка к Восстановлению";

                                default:
                                    return string.Empty;
                            }
                        }

                    case SetupState.Cancel:
                        {
                            switch (LaunchAction)
                            {
                                case LaunchAction.Install:
                                    return "Отмена Установки";

                                case LaunchAction.Uninstall:
                                    return "Отмена Удаления";

                                case LaunchAction.Repair:
                                    return "Отмена Восстановления";
                            }
                            break;
                        }

                    case SetupState.Finish:
                        {
                            switch (LaunchAction)
                            {
                                case LaunchAction.Install:
                                    return "Установка завершена";

                                case LaunchAction.Uninstall:
                                    return "Удаление завершено";

                                case LaunchAction.Repair:
                                    return "Восстановление завершено";
                            }
                            break;
                        }
                }
                return "";
            }
        }

        private string currentStage;
        public string CurrentStage
        {
            get => this.currentStage;
            set => this.RaisePropertyChanged(ref this.currentStage, value);
        }


        private int globalProgress;
        public int GlobalProgress
        {
            get => this.globalProgress;
            set => this.RaisePropertyChanged(ref this.globalProgress, value);
        }

        /// <summary>
        /// Returns null instead of throwing when the engine cannot supply the string variable, so
        /// callers can test the result with IsNullOrEmpty.
        /// </summary>
        public string GetResource(string key)
        {
            try
            {
                return this.Bootstrapper.Engine.StringVariables[key];
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The out overloads follow the same rule: any exception from the engine leaves the value
        /// null.
        /// </summary>
        public void GetResource(string key, out string value)
        {
            try
            {
                value = this.Bootstrapper.Engine.StringVariables[key];
            }
            catch
            {
                value = null;
            }
        }

        public void GetResource(string key, out int? value)
        {
            try
            {
                // The numeric variable is cast to int; an exception from the read or the cast
                // yields null.
                value = (int)this.Bootstrapper.Engine.NumericVariables[key];
            }
            catch
            {
                value = null;
            }
        }

        public void GetResource(string key, out Version value)
        {
            try
            {
                value = this.Bootstrapper.Engine.VersionVariables[key];
            }
            catch
            {
                value = null;
            }
        }

        /// <summary>
        /// Unlike GetResource, these three accessors do not catch, so a missing built-in or
        /// SHORTPRODUCTNAME variable throws to the caller.
        /// </summary>
        public Version GetVersion()
        {
            return this.Bootstrapper.Engine.VersionVariables["WixBundleVersion"];
        }

        public string GetBundleName()
        {
            return this.Bootstrapper.Engine.StringVariables["WixBundleName"];
        }

        public string GetShortBundleName()
        {
            return this.Bootstrapper.Engine.StringVariables["SHORTPRODUCTNAME"];
        }

        /// <summary>
        /// Writes straight into the engine's string variables, which the planning handlers and the
        /// Shutdown handler read back by name.
        /// </summary>
        public void SetResource(string key, string value)
        {
            this.Bootstrapper.Engine.StringVariables[key] = value;
        }

        public void SetResource(string key, int value)
        {
            this.Bootstrapper.Engine.NumericVariables[key] = value;
        }

        private void InitBootstrapResource()
        {
        }

        private void InitBootstrapEvents()
        {
            // Runs after per-package detection, so LaunchAction has already been set by the
            // DetectPackageComplete handler. A nonzero status records the failure and stops here,
            // without planning.
            this.Bootstrapper.DetectComplete += (s, ea) =>
            {
                this.LogEvent("DetectComplete", ea);


                if (ea.Status != 0)
                {
                    this.SetupState = SetupState.FailedOnOtherReason;
                    this.ErrorCode = ea.Status;
                    return;
                }

                // An uninstall started with a Passive or Full display skips the welcome page.
                if (this.Bootstrapper.Command.Action == LaunchAction.Uninstall)
                {
                    if (Bootstrapper.Command.Display == Display.Passive || Bootstrapper.Command.Display == Display.Full)
                    {
                        IsSkipWelcome = true;
                    }
                }

                // With a display mode other than Passive or Full there is no interactive start, so
                // the plan is invoked here. A detected downgrade blocks this; with Display.None
                // the UI is also closed, because nothing would follow.
                if (this.Bootstrapper.Command.Display != Display.Passive)
                {
                    if (this.Bootstrapper.Command.Display != Display.Full)
                    {
                        if (this.SetupState == SetupState.FailedOnDowngrade)
                        {
                            if (this.Bootstrapper.Command.Display == Display.None)
                            {
                                ManagedBA.CloseUIAndExit();
                            }
                            return;
                        }

                        Bootstrapper.Engine.Log(LogLevel.Verbose, $"Invoking automatic plan for {this.LaunchAction}");
                        Bootstrapper.Engine.Plan(this.LaunchAction);
                    }
                }

            };

            // Any package whose id contains "postgres" (case-insensitive, via ToLower) is
            // installed only when INSTALL_POSTGRESQL is set to something other than empty or "0".
            // For example, "1" requests Present, while "0" or an unset variable requests None.
            this.Bootstrapper.PlanPackageBegin += (a, ea) =>
            {
                if (ea.PackageId.ToLower().Contains("postgres"))
                {
                    var val = GetResource("INSTALL_POSTGRESQL");

                    if (!string.IsNullOrEmpty(val) && val != "0")
                    {
                        // This may override any equal or lower version conflicts.
                        ea.State = RequestState.Present;
                    }
                    else
                    {
                        ea.State = RequestState.None;
                    }


                }

                this.LogEvent("PlanPackageBegin", ea);
            };

            // Only the package whose id equals the MAINPACKAGEID variable decides the action:
            // Absent means install, Present means uninstall. Other states leave LaunchAction
            // unchanged.
            this.Bootstrapper.DetectPackageComplete += (_, ea) =>
            {
                this.LogEvent("DetectPackageComplete", ea);

                if (ea.PackageId == GetResource("MAINPACKAGEID"))
                {
                    if (ea.State == PackageState.Absent)
                    {
                        this.LaunchAction = LaunchAction.Install;
                        return;
                    }

                    if (ea.State == PackageState.Present)
                    {
                        this.LaunchAction = LaunchAction.Uninstall;
                        return;
                    }

                    // An obsolete main package, meaning a newer one is present, can still be
                    // uninstalled when the command asks for it. Any other command is recorded as a
                    // downgrade failure, which DetectComplete then refuses to plan.
                    if (ea.State == PackageState.Obsolete)
                    {
                        if (this.Bootstrapper.Command.Action == LaunchAction.Uninstall)
                        {
                            this.LaunchAction = LaunchAction.Uninstall;
                        }
                        else
                        {
                            this.SetupState = SetupState.FailedOnDowngrade;
                            this.ErrorCode = unchecked((int)0x800704F2);
                        }
                    }
                }

            };

            // A related bundle being downgraded fails the setup with the same code as an obsolete
            // main package. A major upgrade sets the flag that changes the progress scaling in
            // ExecuteProgress.
            this.Bootstrapper.DetectRelatedBundle += (_, ea) =>
            {
                this.LogEvent("DetectRelatedBundle", ea);

                if (ea.Operation == RelatedOperation.Downgrade)
                {
                    this.SetupState = SetupState.FailedOnDowngrade;
                    this.ErrorCode = unchecked((int)0x800704F2);
                }

                if (ea.Operation == RelatedOperation.MajorUpgrade)
                {
                    this.IsHasRelatedBundle = true;
                }

            };

            this.Bootstrapper.PlanMsiFeature += (_, ea) => this.LogEvent("PlanMsiFeature", ea);
            // Setting Cancel on the next general progress callback is how the Cancel flag reaches
            // the engine during caching and applying.
            this.Bootstrapper.Progress += (_, ea) =>
            {
                if (this.isCancelled)
                {
                    ea.Result = Result.Cancel;
                }
            };

            this.Bootstrapper.ExecuteMsiMessage += (_, ea) =>
            {
                switch (ea.MessageType)
                {
                    // Files-in-use prompts are handled by ShowWindowFileInUse, which sets the
                    // result on these arguments.
                    case InstallMessage.FilesInUse:
                        {
                            this.ShowWindowFileInUse(ea);
                            break;
                        }

                    case InstallMessage.Progress:
                        {
                            // The fields follow the layout described in the comment below. With at
                            // least three fields, field 2 is parsed (0 if it is not an integer)
                            // and divided by the package count. For example, 1 with 4 packages
                            // gives 25.
                            List<string> data = ea.Data.ToList();

                            if (data.Count > 2)
                            {
                                int progressState = 0;
                                int.TryParse(data[2], out progressState);

                                RunOnUIThread(() =>
                                {
                                    CurrentStage = data[1];
                                    var progress = ((double)progressState / this.bootstrapperBundleData.Data.Packages.Length) * 100;
                                    GlobalProgress = (int)progress;
                                });
                            }

                            // Progress Data fields
                            // 0: 2 means action data. 3 means changing progress phase.
                            // 1: message text or name of action or Package Code or Package ID
                            // 2: cumulative package progress percentage when field 0 is 2. 0 when field is 3.
                            // 3: progress bar direction: 0 means forward 1 means backward.
                            if (data.Count <= 3)
                            {
                                // With two or three fields, field 1 becomes the stage text unless
                                // it looks like a drive path, or field 0 or field 1 parses as a
                                // GUID. An empty value keeps the previous stage.
                                if (data.Count > 1)
                                {
                                    if (!this.IsValidPath(data[1])
                                        && !Guid.TryParse(data[0], out Guid _)
                                        && !Guid.TryParse(data[1], out Guid _))

                                    {
                                        this.CurrentStage = string.IsNullOrEmpty(data[1]) ? this.CurrentStage : data[1];
                                    }
                                }
                                else if (data.Count == 1)
                                {
                                    // A single field is used as the stage text under the same path
                                    // and GUID filter.
                                    if (!this.IsValidPath(data[0])
                                        && !Guid.TryParse(data[0], out Guid _))
                                    {
                                        this.CurrentStage = string.IsNullOrEmpty(data[0]) ? this.CurrentStage : data[0];
                                    }
                                }
                            }

                            break;
                        }
                }

                if (ea.Message != null)
                {
                    if (ea.MessageType == InstallMessage.Warning)
                    {

                        var data = ea.Data.ToList();

                        // A warning whose first field parses to MessageId.MessageBox and that has
                        // exactly two fields shows its second field in a message box owned by
                        // ManagedBA.view.
                        if (data.Count >= 1
                            && Enum.TryParse(data[0], out MessageId id)
                            && id == MessageId.MessageBox
                            && data.Count == 2)
                        {
                            RunOnUIThread(() => { System.Windows.MessageBox.Show(ManagedBA.view, data[1]); });
                        }
                    }
                }
            };

            // When LAUNCHAPP is set to something other than empty or "0", a localhost http address
            // is opened through the shell on exit. PORTWEBGUI supplies the port if it parses as an
            // invariant integer; otherwise the http default is kept.
            this.Bootstrapper.Shutdown += (_, ea) =>
            {
                var val = GetResource("LAUNCHAPP");
                if (string.IsNullOrEmpty(val) || val == "0") return;

                var b = new UriBuilder("http://localhost");

                if (int.TryParse(GetResource("PORTWEBGUI"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
                {
                    b.Port = port;
                }

                Process.Start(new ProcessStartInfo(b.Uri.ToString()) { UseShellExecute = true });
            };

            // Negative statuses are failure HRESULTs, so Apply is started only after a successful
            // plan, using ManagedBA's window handle as the parent.
            this.Bootstrapper.PlanComplete += (_, ea) =>
            {
                this.LogEvent("PlanComplete", ea);

                if (ea.Status >= 0)
                {
                    this.Bootstrapper.Engine.Apply(ManagedBA.WindowHandle);
                }
            };

            this.Bootstrapper.ApplyBegin += (_, ea) =>
            {
                this.LogEvent("ApplyBegin: ", ea);
                // From here on CanInstall and CanUninstall turn false, and ExecutePackageBegin
                // lets packages run only while this state holds.
                this.SetupState = SetupState.Install;
            };

            this.Bootstrapper.ExecuteBegin += (_, ea) =>
            {
                this.BeforeInstall?.Invoke(this);
            };


            this.Bootstrapper.ExecutePackageBegin += (_, ea) =>
            {
                this.LogEvent("ExecutePackageBegin", ea);

                // If the state has moved away from Install, for example to Cancel from
                // ExecuteProgress, the package is refused before it starts.
                if (this.SetupState != SetupState.Install)
                {
                    ea.Result = Result.Cancel;
                }

                // CurrentAction is computed from SetupState and LaunchAction and raises no
                // change of its own, so the change is raised here by hand.
                OnPropertyChanged(nameof(this.CurrentAction));



                RunOnUIThread(() =>
                {
                    // Display name of the matching bundle package, or null when the id is not in
                    // the bundle data.
                    CurrentPackage = this.bootstrapperBundleData.Data.Packages.Where(p => p.Id == ea.PackageId).FirstOrDefault()?.DisplayName;
                });
            };

            this.Bootstrapper.ExecutePackageComplete += (_, ea) =>
            {
                this.LogEvent("ExecutePackageComplete", ea);

                // A failing package becomes Cancel when the user has cancelled, so a cancellation
                // is not shown as an error; a zero status changes nothing.
                if (ea.Status != 0)
                {
                    if (isCancelled)
                    {
                        this.SetupState = SetupState.Cancel;
                    }
                    else
                    {
                        this.SetupState = SetupState.FailedOnOtherReason;
                    }
                }
            };


            this.Bootstrapper.ExecuteProgress += (_, ea) =>
            {
                // Returning Abort stops the running package, and the state changes to Cancel at
                // the same time.
                if (this.isCancelled)
                {
                    ea.Result = Result.Abort;
                    this.SetupState = SetupState.Cancel;
                }

                if (this.bootstrapperBundleData.Data.Packages.Any(p => p.Id == ea.PackageId))
                {
                    RunOnUIThread(() =>
                    {
                        CurrentPackage = this.bootstrapperBundleData.Data.Packages.Where(p => p.Id == ea.PackageId).FirstOrDefault()?.DisplayName;

                        // With a major-upgrade bundle detected, percentages below 100 are scaled
                        // by 1.37 and rounded. For example, 40 becomes 55, and 100 or more passes
                        // through unchanged. Otherwise the value is capped at 100.
                        if (this.IsHasRelatedBundle)
                        {
                            GlobalProgress = ea.OverallPercentage >= 100 ? ea.OverallPercentage : (int)Math.Round(ea.OverallPercentage * 1.37);
                        }
                        else
                        {
                            GlobalProgress = ea.OverallPercentage >= 100 ? 100 : ea.OverallPercentage;
                        }
                    });
                }
            };

            this.Bootstrapper.ApplyComplete += (_, ea) =>
            {
                this.LogEvent("ApplyComplete", ea);

                // The status and the result are stored before any decision, so ErrorMessage and
                // SetupExitState reflect the apply outcome even when the UI closes below.
                this.ErrorCode = ea.Status;
                this.SetupExitState = ea.Result;

                // Ok, Yes or None count as a completed run; the final state then depends on the
                // error code first and the cancel flag second.
                if (this.SetupExitState == Result.Ok
                        || this.SetupExitState == Result.Yes
                            || this.SetupExitState == Result.None)
                {
                    RunOnUIThread(() =>
                    {
                        if (this.ErrorCode != 0)
                        {
                            this.SetupState = SetupState.FailedOnOtherReason;
                        }
                        else
                        {
                            this.SetupState = this.isCancelled ? SetupState.Cancel : SetupState.Finish;
                        }
                    });
                }
                else if (this.SetupExitState == Result.Cancel)
                {
                    this.RunOnUIThread(() => this.SetupState = SetupState.Cancel);
                }

                else
                {
                    this.RunOnUIThread(() => this.SetupState = SetupState.FailedOnOtherReason);
                }



                // An uninstall without a Passive or Full display, and any run with Display.None,
                // closes the UI right after apply because there is no page to show.
                if (this.Bootstrapper.Command.Action == LaunchAction.Uninstall)
                {
                    if (Bootstrapper.Command.Display != Display.Passive)
                    {
                        if (Bootstrapper.Command.Display != Display.Full)
                        {
                            ManagedBA.CloseUIAndExit();
                            return;
                        }
                    }
                }

                if (this.Bootstrapper.Command.Display == Display.None)
                {
                    ManagedBA.CloseUIAndExit();
                }


            };
        }


        /// <summary>
        /// Only an install with a Passive or Full display gets a dialog. _filesInUseActive flips on
        /// each message, so the first message answers Retry at once and the next one shows the
        /// window. The flag then turns false, and the cycle repeats.
        /// </summary>
        private void ShowWindowFileInUse(ExecuteMsiMessageEventArgs e)
        {
            try
            {
                if (Bootstrapper.Command.Display != Display.Passive
                    && Bootstrapper.Command.Display != Display.Full) return;

                if (this.Bootstrapper.Command.Action != LaunchAction.Install) return;


                this._filesInUseActive = !this._filesInUseActive;

                if (this._filesInUseActive)
                {
                    e.Result = Result.Retry;
                    return;
                }


                var files = e.Message;

                // An empty file list cannot be shown, so the engine is asked to retry.
                if (files == null || string.IsNullOrEmpty(files))
                {
                    e.Result = Result.Retry;
                    return;
                }


                bool? ret = RunOnUIThread(() =>
                {
                    var w = new FilesInUseWindow();
                    w.DataContext = new FilesInUseViewModel(new[] { files });
                    w.Owner = ManagedBA.view;
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    return w.ShowDialog();
                });

                // Confirming the dialog answers None so the engine proceeds. Any other result,
                // including closing the window, only sets the cancel flag, which the progress
                // handlers then act on.
                if (ret == true)
                {
                    e.Result = Result.None;
                }
                else
                {
                    Cancel();
                }
            }
            catch
            {
                e.Result = Result.Cancel;
                throw;
            }
        }

        private bool _filesInUseActive;

        private bool isCancelled;


        private bool IsHasRelatedBundle;





        /// <summary>
        /// Accepts strings that start with a drive letter, colon and backslash, and whose remainder
        /// has no invalid path character and none of : / ? * ". For example, "C:\Temp\a.log" passes
        /// and "Installing" fails. The MSI progress handler uses it to keep paths out of the stage
        /// text.
        /// </summary>
        private bool IsValidPath(string path)
        {
            if (path == null || path.Length < 3) return false;

            var regex = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z]:\\$");

            if (!regex.IsMatch(path.Substring(0, 3))) return false;

            var invalidChars = new string(Path.GetInvalidPathChars());
            invalidChars += @":/?*" + "\"";
            var containsABadCharacter = new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(invalidChars) + "]");


            if (containsABadCharacter.IsMatch(path.Substring(3, path.Length - 3))) return false;

            return true;
        }




        /// <summary>
        /// Runs the body synchronously on ManagedBA's dispatcher when one exists, otherwise
        /// directly. If dispatching or the body throws, the exception is logged, the body runs
        /// again on the calling thread, and an exception from that second run propagates.
        /// </summary>
        public void RunOnUIThread(Action body)
        {
            try
            {
                if (ManagedBA.Dispatcher != null)
                {
                    ManagedBA.Dispatcher.Invoke((Delegate)body);
                }
                else
                {
                    body();
                }
            }
            catch (Exception ex)
            {
                this.Bootstrapper.Engine.Log(LogLevel.Verbose, ex.ToString());
                body();
            }
        }

        /// <summary>
        /// The same pattern for code that returns a value, which ShowWindowFileInUse uses to get
        /// the dialog result back from the UI thread.
        /// </summary>
        public TResult RunOnUIThread<TResult>(Func<TResult> func)
        {
            try
            {
                if (ManagedBA.Dispatcher != null)
                {
                    return ManagedBA.Dispatcher.Invoke(func);
                }
                else
                {
                    return func();
                }
            }
            catch (Exception ex)
            {
                this.Bootstrapper.Engine.Log(LogLevel.Verbose, ex.ToString());
                return func();
            }
        }

        /// <summary>
        /// Starts planning for the chosen LaunchAction; completion arrives in the PlanComplete
        /// handler, which starts Apply.
        /// </summary>
        public void ExecutePlan()
        {
            this.Bootstrapper.Engine.Plan(this.LaunchAction);
        }


        /// <summary>
        /// Only sets the flag. The Progress, ExecuteProgress, ExecutePackageComplete and
        /// ApplyComplete handlers turn it into engine results and the Cancel state.
        /// </summary>
        internal void Cancel()
        {
            this.isCancelled = true;
        }

        internal void Exit()
        {
            ManagedBA.CloseUIAndExit();
        }





        /// <summary>
        /// Passes the path from the WixBundleLog variable, in quotes, to explorer; the process
        /// object is disposed after starting, and explorer keeps running on its own.
        /// </summary>
        internal void OpenPathMainLog()
        {
            var logfile = GetResource("WixBundleLog");

            using (Process process = new Process())
            {
                process.StartInfo.FileName = "explorer";
                process.StartInfo.Arguments = "\"" + logfile + "\"";
                process.Start();
            }
        }



        /// <summary>
        /// Event arguments are serialized to JSON with the converters from JsonConverters.Create
        /// and written to the engine log at verbose level.
        /// </summary>
        private void LogEvent(string eventName, EventArgs arguments = null)
        {
            var message = arguments == null
                ? $"EVENT: {eventName}"
                : $"EVENT: {eventName} ({JsonConvert.SerializeObject(arguments, JsonConverters.Create())})";

            this.Bootstrapper.Engine.Log(LogLevel.Verbose, message);
        }
    }
}
