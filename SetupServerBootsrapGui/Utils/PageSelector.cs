/*
 * Builds the ordered wizard page view models for the current run. The page list comes from a
 * session resource that holds semicolon-separated type names: the install list when the launch
 * action is Install, otherwise the uninstall list. When the session skips the welcome, the repair
 * welcome page is dropped from the uninstall list. Each name is looked up case-insensitively in an
 * assembly, which is the executing one unless another is passed. The page is then created with the
 * session and the setup view model as constructor arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SetupServerBootsrapGui.Bootstrap;
using SetupServerBootsrapGui.ViewModels;
using SetupServerBootsrapGui.ViewModels.Pages;

namespace SetupServerBootsrapGui.Utils
{
    public class PageSelector
    {
        private readonly BootstrapperSession _session;
        private readonly SetupViewModel _setupViewModel;
        private readonly Assembly _embeddedAsm;

        #region Ctor

        public PageSelector(BootstrapperSession session, SetupViewModel setupViewModel, Assembly asm = null)
        {
            _session = session;
            _setupViewModel = setupViewModel;
            _embeddedAsm = asm ?? Assembly.GetExecutingAssembly();
        }
        #endregion 

        public PageWizardBase[] GetPages()
        {
            if (_session.LaunchAction == LaunchAction.Install)
            {
                return GetPages("InstallationPages");
            }

            if (_session.IsSkipWelcome)
            {
                return GetPages("UninstallPages", typeof(WelcomeRepairPageViewModel).FullName);
            }

            return GetPages("UninstallPages");
        }

        PageWizardBase[] GetPages(string scenario, string excludes = null)
        {
            var pages = new List<PageWizardBase>();
            // Exclusions use the same semicolon form as the resource and must match a listed name
            // exactly, case included.
            var excludePages = excludes != null ? excludes.Split(';') : new string[0];

            var typeNames = _session
                .GetResource(scenario)
                .Split(';')
                .Where(x => !excludePages.Contains(x))
                .ToArray();

            // The list is empty when every listed name was excluded, and the wizard cannot start
            // without pages.
            if (typeNames.Length == 0)
            {
                throw new Exception("Pages not specified");
            }

            foreach (var typeName in typeNames)
            {
                var page = GetPage(typeName);
                pages.Add(page);
            }

            return pages.ToArray();
        }

        PageWizardBase GetPage(string typeName)
        {
            // The lookup ignores case and returns null instead of throwing, so an unknown name is
            // reported below with the name in the message.
            var type = _embeddedAsm.GetType(typeName, false, true);
            if (type == null)
            {
                throw new KeyNotFoundException($"Can't find type in embedded assembly: '{typeName}'");
            }
            // Each page type needs a public constructor that takes these two values in this order;
            // SetupViewModel fills the pages' INavigate parameter.
            object[] args = { _session, _setupViewModel };
            return (PageWizardBase)Activator.CreateInstance(type, args);
        }
    }
}
