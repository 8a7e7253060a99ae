using System;
using System.Collections.Generic;
using System.IO;

namespace LanriLor.Utilities
{
    public static class FileUtils
    {
        private const string ShipModelFolderName = "ship-model";

        /// <summary>
        /// Resolves a file path from one of the RhinoCommon search paths configured in Rhino settings.
        /// </summary>
        /// <remarks>
        /// This follows the RhinoCommon search-path setting (<see cref="Rhino.ApplicationSettings.FileSettings.GetSearchPaths"/>),
        /// which can be configured from Rhino settings. If <paramref name="subFolderName"/> is provided,
        /// the method checks only that direct child folder under each resolved <c>ship-model</c> folder.
        /// If not provided, it searches recursively under each <c>ship-model</c> folder found in the
        /// configured paths.
        /// </remarks>
        /// <param name="fileName">File name to find (for example, <c>vessel_01.json</c>).</param>
        /// <param name="filePath">Resolved absolute file path when found; otherwise <c>null</c>.</param>
        /// <param name="subFolderName">Optional fixed subfolder under <c>ship-model</c>.</param>
        /// <returns><c>true</c> when the file is found; otherwise <c>false</c>.</returns>
        public static bool TryFindFilePath(string fileName, out string filePath, string subFolderName = null)
        {
            filePath = null;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            var projectRoots = ResolveProjectRoots();
            foreach (var projectRoot in projectRoots)
            {
                if (!string.IsNullOrWhiteSpace(subFolderName))
                {
                    // With a subfolder given, only that direct path under each root is checked,
                    // with no recursive search.
                    var candidatePath = Path.GetFullPath(Path.Combine(projectRoot, subFolderName, fileName));
                    if (!File.Exists(candidatePath))
                    {
                        continue;
                    }

                    filePath = candidatePath;
                    return true;
                }

                // Without a subfolder, the first match in a depth-first search is taken, so the
                // result depends on how directories are listed.
                if (TryFindFileRecursively(projectRoot, fileName, out filePath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves <c>ship-model</c> folders from RhinoCommon file search paths in Rhino settings.
        /// </summary>
        /// <returns>Distinct <c>ship-model</c> folders found in or above the configured paths.</returns>
        private static IEnumerable<string> ResolveProjectRoots()
        {
            var configuredPaths = Rhino.ApplicationSettings.FileSettings.GetSearchPaths() ?? Array.Empty<string>();
            // Roots are compared case-insensitive, so several search paths inside one ship-model
            // folder are searched only once.
            var uniqueRoots = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var configuredPath in configuredPaths)
            {
                var projectRoot = FindShipModelRoot(configuredPath);
                if (projectRoot != null && uniqueRoots.Add(projectRoot))
                {
                    yield return projectRoot;
                }
            }
        }

        /// <summary>
        /// Gets the <c>ship-model</c> folder from a file or folder path that includes a <c>ship-model</c> segment.
        /// </summary>
        /// <param name="path">Input path.</param>
        /// <returns>
        /// The <c>ship-model</c> directory, or <c>null</c> when no <c>ship-model</c>
        /// segment exists in the input path.
        /// </returns>
        private static string FindShipModelRoot(string path)
        {
            try
            {
                var startDirectory = Directory.Exists(path)
                    ? new DirectoryInfo(path)
                    : File.Exists(path)
                        ? new FileInfo(path).Directory
                        : null;

                // The walk goes upward, so the nearest enclosing ship-model folder is used.
                for (var directory = startDirectory; directory != null; directory = directory.Parent)
                {
                    if (string.Equals(directory.Name, ShipModelFolderName, StringComparison.OrdinalIgnoreCase))
                    {
                        return directory.FullName;
                    }
                }
            }
            catch
            {
                // Invalid path formats are ignored and skipped in search.
            }

            return null;
        }

        /// <summary>
        /// Recursively searches for a file with a specific name under a root folder.
        /// </summary>
        /// <param name="rootPath">Root folder to search.</param>
        /// <param name="fileName">Name of the file to find (for example, <c>vessel_01.json</c>).</param>
        /// <param name="filePath">Resolved file path on success; otherwise <c>null</c>.</param>
        /// <returns><c>true</c> when the file is found; otherwise <c>false</c>.</returns>
        private static bool TryFindFileRecursively(string rootPath, string fileName, out string filePath)
        {
            filePath = null;
            if (!Directory.Exists(rootPath))
            {
                return false;
            }

            var stack = new Stack<string>();
            stack.Push(rootPath);

            while (stack.Count > 0)
            {
                var currentDirectory = stack.Pop();
                var candidatePath = Path.Combine(currentDirectory, fileName);
                if (File.Exists(candidatePath))
                {
                    filePath = candidatePath;
                    return true;
                }

                try
                {
                    // Subfolders pushed later are popped first, so the search is depth-first with
                    // no fixed sibling order.
                    foreach (var subDirectory in Directory.EnumerateDirectories(currentDirectory))
                    {
                        stack.Push(subDirectory);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Skip protected or temporarily inaccessible directories during search.
                    continue;
                }
            }

            return false;
        }
    }
}
