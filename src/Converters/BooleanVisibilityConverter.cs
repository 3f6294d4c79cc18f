using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MultiSportFirmwareReprogrammer.Converters
{
  /// <summary>
  /// Converts booleans to visibilities.
  /// </summary>
  public class BooleanVisibilityConverter : IValueConverter
  {
    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // False, null and non-bool all give Hidden, which keeps the element's layout space, unlike
      // Collapsed.
      return value is bool && (bool)value ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Converting back is not supported.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>Never returns.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Only one-way bindings may use this converter.
      throw new NotSupportedException();
    }
  }
}
