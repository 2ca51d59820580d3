/*
 * Converts between a comma-separated string and a List<string> for WPF data binding: Convert
 * splits the text into items and ConvertBack joins them with commas.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace DrateZa.Converters
{
    /* Converter to convert a string containing a comma separated list to a List<string> object */
    public class CsvToListOfStrings : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a string. StringSplitOptions.None keeps empty entries, so "a,,b"
            // yields three items, the middle one empty, and ConvertBack rebuilds the same text.
            string[] splitValues = ((string)value).Split(new[] { "," }, StringSplitOptions.None);
            List<string> listOfValues = new List<string>();
            foreach (string item in splitValues)
            {
                listOfValues.Add(item);
            }
            return listOfValues;
        }
        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack can only produce a string; any other target type throws.
            if (targetType != typeof(string))
            {
                throw new InvalidOperationException("The target must be a String");
            }
            return String.Join(",", ((List<string>)value).ToArray());
        }
    }
}
