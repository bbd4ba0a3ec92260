// Stand-in for the host's connector SDK utilities (PriraTor.Connectors.Sdk.Common): only the
// helpers the connector calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source) where T : class
        {
            return source.Where(x => x != null);
        }
    }

    public static class FileSystemUtil
    {
        /// <summary>
        /// The path itself while no file stands there, else the first free "name (n).ext".
        /// </summary>
        public static string GenerateVersionedFilePath(string file_path)
        {
            var versioned_path = file_path;
            for (var version = 1; File.Exists(versioned_path); version++)
            {
                versioned_path = Path.Combine(Path.GetDirectoryName(file_path),
                    $"{Path.GetFileNameWithoutExtension(file_path)} ({version}){Path.GetExtension(file_path)}");
            }
            return versioned_path;
        }
    }
}
