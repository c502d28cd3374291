/*
 * Reads resources embedded in this assembly by turning a folder-style path into the manifest
 * resource name. Both public methods reject a null, empty or whitespace path, then either copy the
 * resource into a byte array or hand back the open stream.
 */
using System;
using System.IO;
using System.Reflection;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Получить встроенный ресурс. 
    /// <para>Для рабоы нужно добавить Action сборки - "Встроенный ресурс".</para>
    /// </summary>
    public static class ResourceLoader
    {
        /// <summary>
        /// Создать буфер из ресурса.
        /// </summary>
        /// <param name="resourcePath">Путь к ресурсу.</param>
        /// <returns></returns>
        public static byte[] CreateBufferFromEmbeddedResources(string resourcePath)
        {
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                throw new ArgumentException("resourcePath");
            }

            var assembly = Assembly.GetExecutingAssembly();
            resourcePath = FormatResourceName(assembly, resourcePath);

            using (var stream = assembly.GetManifestResourceStream(resourcePath))
            {
                // A resource that does not exist gives a null stream, and null is returned instead
                // of throwing.
                if (stream == null)
                    return null;

                // Sized to the full stream length and filled with a single Read.
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);

                return buffer;
            }
        }

        /// <summary>
        /// Создать поток из ресурса.
        /// </summary>
        /// <param name="resourcePath">Путь к ресурсу.</param>
        /// <returns></returns>
        public static Stream CreateStreamFromEmbeddedResources(string resourcePath)
        {
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                throw new ArgumentException("resourcePath");
            }

            var assembly = Assembly.GetExecutingAssembly();
            resourcePath = FormatResourceName(assembly, resourcePath);
            // The caller owns the returned stream and must dispose it; null comes back when the
            // name matches no resource.
            return assembly.GetManifestResourceStream(resourcePath);
        }

        /// <summary>
        /// Backslashes and slashes become dots and the assembly name is prefixed, so
        /// "Resources/License.rtf" in assembly SetupServerBootsrapGui becomes
        /// "SetupServerBootsrapGui.Resources.License.rtf"; the lookup is case-sensitive.
        /// </summary>
        private static string FormatResourceName(Assembly assembly, string resourceName)
        {
            string resourcePath = resourceName.Replace(" ", " ")
                                       .Replace("\\", ".")
                                       .Replace("/", ".");
            return assembly.GetName().Name + "." + resourcePath;
        }
    }
}
