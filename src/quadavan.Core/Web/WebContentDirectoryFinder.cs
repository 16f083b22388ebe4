/*
 * Walks up from the application's base folder to the nearest one holding quadavan.sln and returns
 * its src/quadavan.Web.Host subfolder, throwing when no ancestor has the solution or that
 * subfolder is missing.
 */
using System;
using System.IO;
using System.Linq;

namespace quadavan.Web
{
    /// <summary>
    /// Finds the content root of the web host (src/quadavan.Web.Host) from wherever a tool runs inside the repository.
    /// </summary>
    public static class WebContentDirectoryFinder
    {
        public static string CalculateContentRootFolder()
        {
            var directoryInfo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!DirectoryContains(directoryInfo.FullName, "quadavan.sln"))
            {
                // Parent is null at the drive root, which ends the search.
                directoryInfo = directoryInfo.Parent ?? throw new Exception("Could not find content root folder!");
            }

            var webHostFolder = Path.Combine(directoryInfo.FullName, "src", "quadavan.Web.Host");
            if (Directory.Exists(webHostFolder))
            {
                return webHostFolder;
            }

            throw new Exception("Could not find root folder of the web project!");
        }

        private static bool DirectoryContains(string directory, string fileName)
        {
            // Only files directly in the folder count, and the name comparison is ordinal, so case
            // must match.
            return Directory.GetFiles(directory).Any(filePath => string.Equals(Path.GetFileName(filePath), fileName));
        }
    }
}
