/*
 * Turns a date string in yyyy/MM/dd form into its age in days relative to the local current date;
 * there is no reverse conversion.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DrateZa.Converters
{
    /* Converter to convert a published date (yyyy/MM/dd) to its age in days as of today. */
    public class PublishedDateToAgeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var today = DateTime.Now.Date;
                // Both dates are cut to midnight, so a date from yesterday gives exactly 1,
                // whatever the time of day.
                var parsedDate = DateTime.ParseExact(value.ToString(), "yyyy/MM/dd", CultureInfo.InvariantCulture).Date;
                var daysSincePublished = today - parsedDate;
                return daysSincePublished.TotalDays;
            }
            catch (Exception ex)
            {
                Log.log.Error("Could not convtert " + value?.ToString() + " to a datetime. Error message: " + ex.ToString());
                // Any failure, including a null value or a string in another format, is logged and
                // shown as an age of 0.
                return 0;
            }
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Not implemented");
        }
    }
}
