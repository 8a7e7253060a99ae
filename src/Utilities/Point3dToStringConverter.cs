/*
 * WPF binding converter that shows a Point3d as three comma-separated coordinates with two
 * decimals; it converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LanriLor.Utilities
{
    public class Point3dToStringConverter : IValueConverter
    {
        public object Convert(object point3d, Type targetType, object parameter, CultureInfo culture)
        {
            if (point3d is Rhino.Geometry.Point3d)
            {
                Rhino.Geometry.Point3d p = (Rhino.Geometry.Point3d)point3d;
                // Point3d.Unset shows a placeholder text, and any other input type gives an empty
                // string; string.Format here uses the current culture rather than the culture
                // argument.
                return p.Equals(Rhino.Geometry.Point3d.Unset) ? "#Un-define" : string.Format("{0:F2}, {1:F2}, {2:F2}", p.X, p.Y, p.Z);
            }

            return string.Empty;
        }

        /// <summary>
        /// Binding.DoNothing leaves the source unchanged when the target is edited.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
