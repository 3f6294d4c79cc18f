using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Shell;

namespace MultiSportFirmwareReprogrammer.Converters
{
  /// <summary>
  /// Converts progress states to taskbar states.
  /// </summary>
  public class ProgressStateConverter : IValueConverter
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
      // Only a boxed true shows taskbar progress. Anything else clears it.
      if (value is bool && (bool) value)
      {
        return TaskbarItemProgressState.Normal;
      }
      return TaskbarItemProgressState.None;
    }

    /// <summary>
    /// Converts a value.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    /// A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Returning UnsetValue means a two-way binding writes nothing back to the source.
      return DependencyProperty.UnsetValue;
    }
  }
}
