/*
 * Reads the stopper option list from a JSON file beside the plugin assembly on the first Get call
 * and caches it. LoadCore deserializes the file and Validate enforces the list rules. Each option
 * is then copied into a StopperOptionItem, and every caller gets a read-only wrapper around that
 * one cached array.
 */
namespace LanriLor.Config
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using LanriLor.Models.Lashing;
    using LanriLor.Utilities;

    public static class StopperOptionsConfigProvider
    {
        /// <summary>
        /// Resolved against the directory that contains this assembly.
        /// </summary>
        private const string ConfigRelativePath = "Config\\StopperOptionsConfig.json";
        /// <summary>
        /// Lazy defers loading to the first Get and is thread-safe by default. An exception thrown
        /// while loading is cached and rethrown by each later Get.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<StopperOptionItem>> CachedOptions =
            new Lazy<IReadOnlyList<StopperOptionItem>>(LoadCore);

        public static IReadOnlyList<StopperOptionItem> Get()
        {
            return CachedOptions.Value;
        }

        private static IReadOnlyList<StopperOptionItem> LoadCore()
        {
            // Falls back to AppContext.BaseDirectory only when no directory can be derived from
            // the assembly location.
            var assemblyDir = Path.GetDirectoryName(typeof(StopperOptionsConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDir, ConfigRelativePath);

            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("Missing stopper options configuration file.", configPath);
            }

            var json = File.ReadAllText(configPath);
            var config = ObjectMapper.Deserialize<StopperOptionsConfig>(json);

            // Validation completes before any item is created, so a bad file produces no list at
            // all.
            Validate(config);

            // Options keep their file order and are copied field by field.
            var items = config.Options
                .Select(option => new StopperOptionItem(option.Key, option.DisplayLabel, option.BlockName, option.BlockFileName, option.BadgeText, option.Subtitle))
                .ToArray();

            return Array.AsReadOnly(items);
        }

        /// <summary>
        /// The first broken rule throws InvalidOperationException. The list must be non-empty and
        /// have a None entry, each named block needs a file name, keys must be non-blank and unique
        /// ignoring case, and every label must be non-blank.
        /// </summary>
        private static void Validate(StopperOptionsConfig config)
        {
            if (config.Options.Count == 0)
            {
                throw new InvalidOperationException("Stopper options configuration must define at least one option.");
            }

            // Any option whose BlockName is null, empty or whitespace counts as None; several such
            // options are accepted.
            if (!config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockName)))
            {
                throw new InvalidOperationException("Stopper options configuration must include one option with empty blockName (None).");
            }

            if (config.Options.Any(option => !string.IsNullOrWhiteSpace(option.BlockName) && string.IsNullOrWhiteSpace(option.BlockFileName)))
            {
                throw new InvalidOperationException("Stopper options configuration must define blockFileName for each non-None option.");
            }

            // Blank keys are caught here first, so they never reach the duplicate check below.
            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
            {
                throw new InvalidOperationException("Stopper options configuration cannot contain empty key values.");
            }

            // Grouping ignores case, so "Front" and "FRONT" are duplicates; the reported key is
            // the first colliding group's key.
            var duplicateKey = config.Options
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateKey != null)
            {
                throw new InvalidOperationException($"Stopper options configuration contains duplicate key '{duplicateKey.Key}'.");
            }

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
            {
                throw new InvalidOperationException("Stopper options configuration cannot contain empty displayLabel values.");
            }
        }
    }
}
