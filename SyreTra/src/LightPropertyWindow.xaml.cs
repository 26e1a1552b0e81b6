using PILEDControl;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SyreTra
{
    /// <summary>
    /// Shows and edits one light's name, coordinates and identifier (LightPropertyViewModel); edits go straight to the light.
    /// </summary>
    public partial class LightPropertyWindow : Window
    {
        /// <summary>
        /// Creates the window over a new LightPropertyViewModel of the light and its gateway.
        /// </summary>
        public LightPropertyWindow(DeviceData d, ColorControlDevice ccd)
        {
            InitializeComponent();
            DataContext = new LightPropertyViewModel(d, ccd) { CloseAction = Close };
        }
    }

    /// <summary>
    /// Shows a light's coordinates (float[]) or identifier (string[]) as text, values separated by ';', and reads
    /// it back; text with a coordinate that is no number is not taken.
    /// </summary>
    public class ListTextConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is IEnumerable e ? string.Join(";", e.Cast<object>().Select(o => System.Convert.ToString(o, CultureInfo.InvariantCulture))) : "";

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] parts = ((string)value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            if (targetType != typeof(float[]))
                return parts;
            float[] coords = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out coords[i]))
                    return DependencyProperty.UnsetValue;
            return coords;
        }
    }
}
