/*
 * Finds a file by name under Rhino's configured search paths. TryFindBlockFilePath gets an ordered
 * list of existing root folders from ResolveRootSearchPaths, then walks each root depth-first and
 * returns the first match. Roots and child folders whose path has a "common" segment come first,
 * and ties are ordered by path ignoring case. Folders that throw IO or access errors are skipped
 * rather than ending the search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.ApplicationSettings;

namespace LanriLor.Utilities
{
    public static class RhinoSettingUtils
    {
        private const string CommonFolderName = "common";

        /// <summary>
        /// Returns false with filePath null when the name is blank or no root yields a match; the
        /// first root that produces a hit wins.
        /// </summary>
        public static bool TryFindBlockFilePath(string fileName, out string filePath)
        {
            filePath = null;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            foreach (var rootSearchPath in ResolveRootSearchPaths(fileName))
            {
                if (TryFindFileRecursively(rootSearchPath, fileName, out filePath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A configured entry that is a file counts only when its name equals fileName ignoring
        /// case, and then its parent folder becomes a root; entries that are neither existing files
        /// nor folders are dropped. Example: "D:/lib" and "D:/lib/common" come back as
        /// "D:/lib/common" then "D:/lib", since OrderByDescending puts true first.
        /// </summary>
        private static IReadOnlyList<string> ResolveRootSearchPaths(string fileName)
        {
            var configuredPaths = FileSettings.GetSearchPaths() ?? Array.Empty<string>();
            var resolved = new List<string>();

            foreach (var configuredPath in configuredPaths)
            {
                if (string.IsNullOrWhiteSpace(configuredPath))
                {
                    continue;
                }

                var fullPath = TryGetFullPath(configuredPath);
                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    continue;
                }

                if (File.Exists(fullPath))
                {
                    if (!string.Equals(Path.GetFileName(fullPath), fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var directory = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        resolved.Add(directory);
                    }

                    continue;
                }

                if (!Directory.Exists(fullPath))
                {
                    continue;
                }

                resolved.Add(fullPath);
            }

            // Distinct drops entries that differ only in case, so one folder is not searched
            // twice.
            return resolved
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(PathContainsCommon)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A stack holds the folders still to scan, and each folder's own files are checked before
        /// any of its children.
        /// </summary>
        private static bool TryFindFileRecursively(string rootSearchPath, string fileName, out string filePath)
        {
            filePath = null;
            if (string.IsNullOrWhiteSpace(rootSearchPath) || !Directory.Exists(rootSearchPath))
            {
                return false;
            }

            // Prefer items in a folder named "common" first in all subtrees.
            var pendingDirectories = new Stack<string>();
            pendingDirectories.Push(rootSearchPath);

            while (pendingDirectories.Count > 0)
            {
                var currentDirectory = pendingDirectories.Pop();
                if (TryFindFileInSingleDirectory(currentDirectory, fileName, out filePath))
                {
                    return true;
                }

                // Children are pushed in reverse so the first in EnumerateChildDirectories order
                // is popped next; for children "a", "common" and "z", the order popped is
                // "common", "a", "z".
                foreach (var childDirectory in EnumerateChildDirectories(currentDirectory).Reverse())
                {
                    pendingDirectories.Push(childDirectory);
                }
            }

            return false;
        }

        private static bool TryFindFileInSingleDirectory(string directoryPath, string fileName, out string filePath)
        {
            filePath = null;
            try
            {
                // fileName is the EnumerateFiles search pattern; FirstOrDefault gives null when
                // nothing matches, which the blank check turns into false.
                filePath = Directory
                    .EnumerateFiles(directoryPath, fileName, SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();

                return !string.IsNullOrWhiteSpace(filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Skip inaccessible folders and continue search.
                return false;
            }
        }

        private static IEnumerable<string> EnumerateChildDirectories(string directoryPath)
        {
            try
            {
                // Children with a "common" segment sort ahead of the rest, then by path ignoring
                // case.
                return Directory
                    .EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly)
                    .OrderBy(path => PathContainsCommon(path) ? 0 : 1)
                    .ThenBy(path => path, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Skip inaccessible folders and continue search.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// With backslashes turned into slashes, this is true when the path ends in "/common" or
        /// contains "/common/", ignoring case; "x/Common/y" matches but "x/commons" does not.
        /// </summary>
        private static bool PathContainsCommon(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var normalized = path.Replace('\\', '/');
            return normalized.EndsWith($"/{CommonFolderName}", StringComparison.OrdinalIgnoreCase)
                || normalized.IndexOf($"/{CommonFolderName}/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null instead of throwing for blank paths or ones Path.GetFullPath rejects, so
        /// the caller can skip them.
        /// </summary>
        private static string TryGetFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return null;
            }
        }
    }
}
