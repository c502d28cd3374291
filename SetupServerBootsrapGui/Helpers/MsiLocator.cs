/*
 * Looks up an installed MSI product from its upgrade code through msi.dll calls. Both public
 * methods first turn the upgrade code into the first related product code. GetVersion then reads
 * the product's VersionString. GetLocation opens the cached installer package, lists its Component
 * table and resolves the folder of the first INSTALLDIR component that Windows Installer can
 * locate. Error codes from msi.dll make the public methods return null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using System.Runtime.InteropServices;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Найти установочные данные программы с помощью WIX.
    /// </summary>
    internal class MsiLocator
    {
        /// <summary>
        /// Путь к установленной программе.
        /// </summary>
        /// <param name="upgradeCode">Код обновления, который указывается в "Product.wxs".</param>
        /// <returns></returns>
        public static string GetLocation(string upgradeCode)
        {
            // Expects a bare GUID and wraps it in braces, so a 36-character code becomes the
            // 38-character braced form; the second Insert uses the original length, which after
            // the first Insert is exactly the end of the string.
            upgradeCode = upgradeCode.Insert(0, "{").Insert(upgradeCode.Length + 1, "}");
            // MaxGuidChars plus one leaves room for the terminating null after a braced product
            // code.
            StringBuilder productCode = new StringBuilder(NativeMethods.MaxGuidChars + 1);
            StringBuilder msiPropertyValue = new StringBuilder(1024);
            // Index 0 asks for the first related product only; any others are ignored.
            int productIndex = 0;

            // получаем код продукта, связанного с кодом обновления
            if (NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode) != NativeMethods.NoError)
            {
                // Non-zero codes, such as ErrorNoMoreItems when no product shares the upgrade
                // code, end the lookup with null.
                return null;
            }

            // находим путь к месту установки
            if (GetProperty(productCode.ToString(), msiPropertyValue) != NativeMethods.NoError)
            {
                return null;
            }

            // Holds the directory of the matching component, not the component's file path.
            return msiPropertyValue.ToString();
        }

        /// <summary>
        /// Получить версию установочной программы.
        /// </summary>
        /// <param name="upgradeCode">Код обновления, который указывается в "Product.wxs".</param>
        /// <returns></returns>
        public static Version GetVersion(string upgradeCode)
        {
            // Same brace wrapping and first-product lookup as GetLocation.
            upgradeCode = upgradeCode.Insert(0, "{").Insert(upgradeCode.Length + 1, "}");
            StringBuilder productCode = new StringBuilder(NativeMethods.MaxGuidChars + 1);
            StringBuilder msiPropertyValue = new StringBuilder(1024);
            int productIndex = 0;

            // получаем код продукта, связанного с кодом обновления
            if (NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode) != NativeMethods.NoError)
            {
                return null;
            }

            // находим строковое представление версии
            if (GetPropertyString(productCode.ToString(), "VersionString", msiPropertyValue) != NativeMethods.NoError)
            {
                return null;
            }

            // VersionString must parse as a Version such as "1.2.3"; otherwise the constructor
            // throws rather than returning null.
            return new Version(msiPropertyValue.ToString());
        }

        private static int GetPropertyString(string productCode, string property, StringBuilder sbBuffer)
        {
            // The buffer's current capacity is passed as the character count and its length reset,
            // so a value longer than the buffer yields ErrorMoreData rather than a truncated
            // string.
            var capacity = sbBuffer.Capacity;
            sbBuffer.Length = 0;

            return NativeMethods.MsiGetProductInfo(productCode, property, sbBuffer, ref capacity);
        }

        private static int GetProperty(string productCode, StringBuilder sbBuffer)
        {
            var capacity = sbBuffer.Capacity;
            sbBuffer.Length = 0;
            // "LocalPackage" is the cached .msi path; an error code is returned when no
            // component in INSTALLDIR can be resolved.
            int result = NativeMethods.MsiGetProductInfo(productCode, "LocalPackage", sbBuffer, ref capacity);

            // Opens the cached package read-only so its Component table can be read; result is
            // reset to ErrorUnknownProperty and becomes NoError only when a component resolves.
            using (Database database = new Database(sbBuffer.ToString(), DatabaseOpenMode.ReadOnly))
            {
                var components = GetComponents(database);
                result = NativeMethods.ErrorUnknownProperty;

                foreach (var component in components)
                {
                    try
                    {
                        // The directory key is compared case-insensitively; the first INSTALLDIR
                        // component whose path resolves wins, and one that throws is skipped so
                        // the next can be tried.
                        if (string.Equals(component.Directory, "INSTALLDIR", StringComparison.OrdinalIgnoreCase))
                        {
                            var path = GetMsiComponentPath(productCode, component.Id);
                            // The buffer is refilled with the folder of the component's key path,
                            // so ...\App\service.exe gives ...\App.
                            var directory = Path.GetDirectoryName(path);
                            sbBuffer.Length = 0;
                            sbBuffer.Append(directory);
                            result = NativeMethods.NoError;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calls MsiGetComponentPath twice: first with no buffer to learn the path length, then
        /// with a buffer one character larger for the terminator.
        /// </summary>
        private static string GetMsiComponentPath(string productCode, string componentId)
        {
            int length = 0;
            var stateResult = NativeMethods.MsiGetComponentPath(productCode, componentId, null, ref length);

            // States ordered at or below Broken count as failure and throw; in the InstallState
            // enum these include the negative error states such as Unknown. GetProperty catches
            // these and moves on.
            if (stateResult <= InstallState.Broken)
            {
                throw new Exception(String.Format("MsiGetComponentPath failed with error code {0}", stateResult));
            }

            ++length; //we need space for null terminator
            StringBuilder pathBuilder = new StringBuilder(length);
            stateResult = NativeMethods.MsiGetComponentPath(productCode, componentId, pathBuilder, ref length);

            if (stateResult <= InstallState.Broken)
            {
                throw new Exception(String.Format("MsiGetComponentPath failed with error code {0}", stateResult));

            }

            return pathBuilder.ToString();
        }

        /// <summary>
        /// Reads every row of the Component table into a list before returning, so the records stay
        /// usable after the view is disposed.
        /// </summary>
        private static IEnumerable<ComponentRecord> GetComponents(Database database)
        {
            using (View view = database.OpenView("SELECT ComponentId, Directory_ FROM `Component`"))
            {
                var components = new List<ComponentRecord>();
                view.Execute();

                for (Record record = view.Fetch();
                    record != null;
                    record = view.Fetch())
                {
                    // Record fields are 1-based and follow the SELECT order: ComponentId, then
                    // Directory_.
                    var id = record.GetString(1);
                    var directory = record.GetString(2);
                    components.Add(new ComponentRecord
                    {
                        Id = id,
                        Directory = directory,
                    });
                }

                return components;
            }
        }

        /// <summary>
        /// Plain pair of a component's GUID and its directory key from the Component table.
        /// </summary>
        public class ComponentRecord
        {
            public string Id { get; set; }

            public string Directory { get; set; }
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// A braced GUID has 32 hex digits, 4 hyphens and 2 braces, 38 characters in all.
            /// </summary>
            internal const int MaxGuidChars = 38;
            internal const int NoError = 0x0;
            internal const int ErrorNoMoreItems = 0x103;
            internal const int ErrorUnknownProduct = 0x645;
            internal const int ErrorUnknownProperty = 0x648;
            internal const int ErrorMoreData = 0xea;

            [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern int MsiEnumRelatedProducts(
              string lpUpgradeCode,
              int dwReserved,
              int iProductIndex,
              StringBuilder lpProductBuf);

            [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern int MsiGetProductInfo(
              string product,
              string property,
              StringBuilder valueBuf,
              ref int cchValueBuf);

            [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
            internal static extern InstallState MsiGetComponentPath(string szProduct, string szComponent,
                                                                           [Out] StringBuilder lpPathBuf,
                                                                           ref int pcchBuf);

            [DllImport("msi.dll", ExactSpelling = true)]
            internal static extern IntPtr MsiGetActiveDatabase(IntPtr hInstall);
        }
    }
}
