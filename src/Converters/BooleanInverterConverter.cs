using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MultiSportFirmwareReprogrammer.Converters
{
  /// <summary>
  /// Inverts boolean values.
  /// </summary>
  public class BooleanInverterConverter : IValueConverter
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
      // Non-bool input, including null, yields UnsetValue, so the binding falls back to its
      // FallbackValue or the property default.
      if (!(value is bool))
      {
        return DependencyProperty.UnsetValue;
      }
      return !(bool) value;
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
      // Only one-way bindings may use this converter. A two-way binding throws on update.
      throw new NotSupportedException();
    }
  }
}
