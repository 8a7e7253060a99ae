/*
 * Loads the HEB option list from a JSON file beside the plugin assembly on the first Get call and
 * caches it. LoadCore reads and deserializes the file, Validate enforces the list rules, and each
 * option is then copied into an HebOptionItem. Callers receive a read-only wrapper around that
 * cached array.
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

    public static class HebOptionsConfigProvider
    {
        /// <summary>
        /// Resolved against the directory that holds this assembly, not the current working
        /// directory.
        /// </summary>
        private const string ConfigRelativePath = "Config\\HebOptionsConfig.json";
        /// <summary>
        /// Lazy runs LoadCore once on the first Get call and is thread-safe by default. If loading
        /// throws, that exception is cached and rethrown on every later Get.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<HebOptionItem>> CachedOptions =
            new Lazy<IReadOnlyList<HebOptionItem>>(LoadCore);

        public static IReadOnlyList<HebOptionItem> Get()
        {
            return CachedOptions.Value;
        }

        private static IReadOnlyList<HebOptionItem> LoadCore()
        {
            // AppContext.BaseDirectory is used only when no directory can be taken from the
            // assembly location.
            var assemblyDir = Path.GetDirectoryName(typeof(HebOptionsConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDir, ConfigRelativePath);

            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("Missing HEB options configuration file.", configPath);
            }

            var json = File.ReadAllText(configPath);
            var config = ObjectMapper.Deserialize<HebOptionsConfig>(json);

            // Validation runs before any item is built, so an invalid file yields no partial list.
            Validate(config);

            // Options are copied in file order, field by field, into HebOptionItem instances.
            var items = config.Options
                .Select(option => new HebOptionItem(option.Key, option.DisplayLabel, option.BlockName, option.BlockFileName, option.BadgeText, option.Subtitle))
                .ToArray();

            return Array.AsReadOnly(items);
        }

        /// <summary>
        /// Rules are checked in order and the first failure throws InvalidOperationException. The
        /// list must be non-empty and contain a None entry. Each named block needs a file name,
        /// keys must be non-blank and unique ignoring case, and every label must be non-blank.
        /// </summary>
        private static void Validate(HebOptionsConfig config)
        {
            if (config.Options.Count == 0)
            {
                throw new InvalidOperationException("HEB options configuration must define at least one option.");
            }

            // A None entry is any option whose BlockName is null, empty or whitespace; more than
            // one such entry still passes.
            if (!config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockName)))
            {
                throw new InvalidOperationException("HEB options configuration must include one option with empty blockName (None).");
            }

            if (config.Options.Any(option => !string.IsNullOrWhiteSpace(option.BlockName) && string.IsNullOrWhiteSpace(option.BlockFileName)))
            {
                throw new InvalidOperationException("HEB options configuration must define blockFileName for each non-None option.");
            }

            // Blank keys are rejected before the duplicate check, so several empty keys are
            // reported as empty rather than duplicated.
            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
            {
                throw new InvalidOperationException("HEB options configuration cannot contain empty key values.");
            }

            // Keys are grouped ignoring case, so "Top" and "top" collide; the message names the
            // first colliding group's key.
            var duplicateKey = config.Options
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateKey != null)
            {
                throw new InvalidOperationException($"HEB options configuration contains duplicate key '{duplicateKey.Key}'.");
            }

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
            {
                throw new InvalidOperationException("HEB options configuration cannot contain empty displayLabel values.");
            }
        }
    }
}
