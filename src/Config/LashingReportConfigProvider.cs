/*
 * Loads the lashing report configuration from a JSON file beside the plugin assembly once, on the
 * first Get call. It checks the structure before caching. Unlike the option providers, it hands
 * out the deserialized LashingReportConfig object itself. Every caller therefore shares one
 * mutable instance, and changes one caller makes are seen by all later Get calls.
 */
namespace LanriLor.Config
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using LanriLor.Utilities;

    public static class LashingReportConfigProvider
    {
        /// <summary>
        /// Resolved against the directory that holds this assembly.
        /// </summary>
        private const string ConfigRelativePath = "Config\\LashingReportConfig.json";
        /// <summary>
        /// Lazy loads once and is thread-safe by default. A failed load's exception is cached and
        /// rethrown on each later Get.
        /// </summary>
        private static readonly Lazy<LashingReportConfig> CachedConfig = new Lazy<LashingReportConfig>(LoadCore);

        public static LashingReportConfig Get()
        {
            return CachedConfig.Value;
        }

        private static LashingReportConfig LoadCore()
        {
            var assemblyDir = Path.GetDirectoryName(typeof(LashingReportConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDir, ConfigRelativePath);

            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("Missing lashing configuration file.", configPath);
            }

            var json = File.ReadAllText(configPath);
            // Validate reads the lists on this object directly, so the result must be non-null
            // with non-null lists.
            var config = ObjectMapper.Deserialize<LashingReportConfig>(json);

            Validate(config);
            // The same object is returned to every caller without copying.
            return config;
        }

        /// <summary>
        /// Checks run in order and the first failure throws InvalidOperationException. Choice lists
        /// must be non-empty, then table sizes must match choice counts. Default rows must exist,
        /// and the default selections and direction codes must refer to defined choices.
        /// </summary>
        private static void Validate(LashingReportConfig config)
        {
            if (config.CalculationMethods.Count == 0)
            {
                throw new InvalidOperationException("Lashing configuration must define calculation methods.");
            }

            if (config.VerticalPositions.Count == 0 || config.LongitudinalPositions.Count == 0)
            {
                throw new InvalidOperationException("Lashing configuration must define position choices.");
            }

            if (config.TransverseDirections.Count == 0 || config.LongitudinalDirections.Count == 0)
            {
                throw new InvalidOperationException("Lashing configuration must define direction choices.");
            }

            // The transverse table is checked in two steps: first its row count against the
            // vertical positions, then each row's length against the longitudinal positions. With
            // 3 vertical and 4 longitudinal choices, a row holding 3 values fails the second step.
            if (config.BaseTransverseAccelerations.Count != config.VerticalPositions.Count)
            {
                throw new InvalidOperationException("Base transverse acceleration rows must match the number of vertical positions.");
            }

            if (config.BaseTransverseAccelerations.Any(row => row.Count != config.LongitudinalPositions.Count))
            {
                throw new InvalidOperationException("Each transverse acceleration row must match the number of longitudinal positions.");
            }

            // The longitudinal and vertical acceleration lists are sized crosswise: longitudinal
            // values per vertical position, and vertical values per longitudinal position.
            if (config.BaseLongitudinalAccelerations.Count != config.VerticalPositions.Count)
            {
                throw new InvalidOperationException("Base longitudinal accelerations must match the number of vertical positions.");
            }

            if (config.BaseVerticalAccelerations.Count != config.LongitudinalPositions.Count)
            {
                throw new InvalidOperationException("Base vertical accelerations must match the number of longitudinal positions.");
            }

            if (config.PositionCorrections.Count != config.VerticalPositions.Count)
            {
                throw new InvalidOperationException("Position correction rows must match the number of vertical positions.");
            }

            if (config.Defaults.Lashings.Count == 0)
            {
                throw new InvalidOperationException("Lashing configuration must define default lashing rows.");
            }

            // Each default selection must equal the Value of an existing choice; labels are not
            // consulted.
            ValidateChoiceExists(config.CalculationMethods, config.Defaults.SelectedCalculationMethod, "Default selected calculation method is not defined in calculationMethods.");
            ValidateChoiceExists(config.VerticalPositions, config.Defaults.SelectedVerticalPosition, "Default selected vertical position is not defined in verticalPositions.");
            ValidateChoiceExists(config.LongitudinalPositions, config.Defaults.SelectedLongitudinalPosition, "Default selected longitudinal position is not defined in longitudinalPositions.");

            // Every default lashing row is checked for both direction codes. Number appears only
            // in the error message, and duplicate numbers are not rejected.
            foreach (var lashing in config.Defaults.Lashings)
            {
                ValidateChoiceExists(config.TransverseDirections, lashing.TransverseDirectionCode, $"Default lashing row {lashing.Number} has an unknown transverse direction code.");
                ValidateChoiceExists(config.LongitudinalDirections, lashing.LongitudinalDirectionCode, $"Default lashing row {lashing.Number} has an unknown longitudinal direction code.");
            }
        }

        /// <summary>
        /// A linear search by Value; choices that share a Value are not rejected and still satisfy
        /// the check.
        /// </summary>
        private static void ValidateChoiceExists(System.Collections.Generic.IEnumerable<LashingChoiceConfig> choices, int value, string message)
        {
            if (!choices.Any(choice => choice.Value == value))
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
