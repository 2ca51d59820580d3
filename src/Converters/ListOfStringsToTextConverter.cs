/*
 * Shows a List<string> as one text with each item on its own line, and splits edited text back
 * into a list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace DrateZa.Converters
{
    /* Converter to convert a List<string> to a string where each item is concatenated with Environment.Newline */
    public class ListOfStringsToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only string targets are accepted; any other target type throws.
            if (targetType != typeof(string))
            {
                throw new InvalidOperationException("The target must be a String");
            }
            return String.Join(Environment.NewLine, ((List<string>)value).ToArray());
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both "\r\n" and bare "\n" act as separators. "\r\n" comes first in the array, so
            // Split takes it as a single separator and leaves no stray "\r". Empty lines are kept,
            // so text ending in a newline gives a trailing empty item.
            string[] splitValues = ((string)value).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> listOfValues = new List<string>();
            foreach (string item in splitValues)
            {
                listOfValues.Add(item);
            }
            return listOfValues;
        }
    }
}
