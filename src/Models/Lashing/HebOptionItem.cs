/*
 * Immutable option describing a selectable block: a key, display text, block name and file name,
 * badge text and an optional subtitle. The constructor turns each null argument into an empty
 * string, so no property is ever null.
 */
namespace LanriLor.Models.Lashing
{
    public sealed class HebOptionItem
    {
        public HebOptionItem(
            string key,
            string displayLabel,
            string blockName,
            string blockFileName,
            string badgeText,
            string subtitle = "")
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
        /// An item whose block name is blank or whitespace counts as the none option, whatever its
        /// key or label.
        /// </summary>
        public bool IsNone => string.IsNullOrWhiteSpace(BlockName);

        /// <summary>
        /// Returns the label, so anything that shows the item through ToString displays
        /// DisplayLabel.
        /// </summary>
        public override string ToString() => DisplayLabel;
    }
}
