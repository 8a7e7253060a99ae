/*
 * Describes one port with a name, an optional display colour and a country. SetColor and
 * SetNoColor update HasColor, Color and ColorText together; each setter raises a change
 * notification through SetProperty.
 */
using System.Windows.Media;

namespace LanriLor.Models.Journey
{
    public class Port : ModelBase
    {
        private string _name;
        private Brush _color;
        private bool _hasColor;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public Brush Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public bool HasColor
        {
            get => _hasColor;
            set => SetProperty(ref _hasColor, value);
        }

        private string _colorText = "";
        public string ColorText
        {
            get => _colorText;
            set => SetProperty(ref _colorText, value);
        }

        public string Country { get; set; } = "";

        /// <summary>
        /// Assigns the field directly, so setting the name at construction raises no change
        /// notification.
        /// </summary>
        public Port(string name)
        {
            _name = name;
        }

        public void SetNoColor()
        {
            HasColor = false;
            Color = null!;
            ColorText = "";
        }

        /// <summary>
        /// ColorText is the RGB part as hex, and the alpha channel is left out; e.g. R=255, G=128,
        /// B=0 gives "#FF8000".
        /// </summary>
        public void SetColor(System.Windows.Media.Color c)
        {
            HasColor = true;
            Color = new SolidColorBrush(c);
            ColorText = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }
}
