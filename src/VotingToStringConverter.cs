/*
 * Turns a Voting into its ToString text for bindings; any other value, including null, becomes
 * null.
 */
namespace ArticleRatings
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    [ValueConversion(typeof(Voting), typeof(string))]
    class VotingToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Voting)
            {
                return ((Voting)value).ToString();
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
