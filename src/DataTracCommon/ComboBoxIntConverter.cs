using System;
using System.Globalization;
using System.Windows.Data;

namespace DataTracCommon
{
    /// <summary>
    /// Binds an int setting to a combo box whose items stand for the given values, in order: the
    /// value becomes the selected index and back. A value not in the list selects nothing.
    /// </summary>
    public class ComboBoxIntConverter : IValueConverter
    {
        private readonly int[] values;

        public ComboBoxIntConverter(int[] values)
        {
            this.values = values;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Array.IndexOf(values, (int)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int index = (int)value;
            if (index < 0 || index >= values.Length)
            {
                return Binding.DoNothing;
            }

            return values[index];
        }
    }
}
