/*
 * Describes one selectable stopper option with its key, labels, badge text and the block it
 * places. An option with no block name counts as the "none" choice.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class StopperOptionItem
    {
        /// <summary>
        /// Every null argument is stored as an empty string, so no property of the item is ever
        /// null.
        /// </summary>
        public StopperOptionItem(string key, string displayLabel, string blockName, string blockFileName, string badgeText, string subtitle = "")
        {
            Key = key ?? string.Empty;
            DisplayLabel = displayLabel ?? string.Empty;
            BlockName = blockName ?? string.Empty;
            BlockFileName = blockFileName ?? string.Empty;
            BadgeText = badgeText ?? string.Empty;
            Subtitle = subtitle ?? string.Empty;
        }

        public string Key { get; }
        public string DisplayLabel { get; }
        public string BlockName { get; }
        public string BlockFileName { get; }
        public string BadgeText { get; }
        public string Subtitle { get; }
        /// <summary>
        /// A blank BlockName marks the no-stopper option, whatever its key or label.
        /// </summary>
        public bool IsNone => string.IsNullOrWhiteSpace(BlockName);
        /// <summary>
        /// Returning DisplayLabel lets lists that show items through ToString display the label.
        /// </summary>
        public override string ToString() => DisplayLabel;
    }
}
