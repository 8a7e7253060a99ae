/*
 * Observable pair of a fixed string value and a checked flag that raises PropertyChanged when
 * toggled.
 */
namespace LanriLor.Models
{
    public sealed class SelectableItem : ModelBase
    {
        private bool _isChecked;

        public SelectableItem(string value, bool isChecked)
        {
            Value = value;
            // Sets the field directly, so construction raises no change notification.
            _isChecked = isChecked;
        }

        public string Value { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
