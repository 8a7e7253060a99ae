/*
 * JSON shape of the stopper options file: a list of options whose string fields start empty. A
 * blank BlockName marks the None entry, and StopperOptionsConfigProvider turns each validated
 * option into a StopperOptionItem.
 */
namespace LanriLor.Config
{
    using System.Collections.Generic;

    public sealed class StopperOptionsConfig
    {
        public List<StopperOptionConfig> Options { get; set; } = new List<StopperOptionConfig>();
    }

    public sealed class StopperOptionConfig
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public string BlockFileName { get; set; } = string.Empty;
        public string BadgeText { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
    }
}
