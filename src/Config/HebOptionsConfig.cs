using System.Collections.Generic;

namespace LanriLor.Config
{
    /// <summary>
    /// Models for app configuration and settings.
    /// </summary>
    public sealed class HebOptionsConfig
    {
        /// <summary>
        /// List of HEB options to display in the UI.
        /// </summary>
        public List<HebOptionConfig> Options { get; set; } = new List<HebOptionConfig>();
    }

    /// <summary>
    /// Individual HEB option configuration.
    /// </summary>
    public sealed class HebOptionConfig
    {
        /// <summary>
        /// Unique key for this HEB option.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Display label shown in the UI.
        /// </summary>
        public string DisplayLabel { get; set; } = string.Empty;

        /// <summary>
        /// Block name in the 3dm file to insert.
        /// </summary>
        public string BlockName { get; set; } = string.Empty;

        /// <summary>
        /// Optional block file name for reference.
        /// </summary>
        public string BlockFileName { get; set; } = string.Empty;

        /// <summary>
        /// Badge text shown on the HEB option card.
        /// </summary>
        public string BadgeText { get; set; } = string.Empty;

        /// <summary>
        /// Subtitle/description for the HEB option card.
        /// </summary>
        public string Subtitle { get; set; } = string.Empty;
    }
}
