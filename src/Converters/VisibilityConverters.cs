/*
 * Two WPF value converters turn a Visibility into a colour string. Visible gets one colour;
 * Hidden, Collapsed, null or any value that is not a Visibility gets the other.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AntivirusApp.Converters
{
    public sealed class VisibilityBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast gives null for anything that is not a Visibility, and null compares
            // unequal to Visible.
            Visibility? vis = value as Visibility?;
            return vis == Visibility.Visible ? "#15F3F4F6" : "#00000000";
        }

        /// <summary>
        /// Ignores its input and always returns Visible.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Visibility.Visible;
    }

    public sealed class VisibilityColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility? vis = value as Visibility?;
            return vis == Visibility.Visible ? "#FF6B6B" : "#FFC9CAEE";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Visibility.Visible;
    }

}
