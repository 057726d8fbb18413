/*
 * Holds a URL, title and description as dependency properties, each defaulting to null, so
 * bindings can read them and get change notifications; the CLR properties only forward to GetValue
 * and SetValue.
 */
namespace ArticleRatings
{
    using System.Windows;

    public class Details : DependencyObject
    {
        /// <summary>
        /// The registered name must match the wrapper property, because bindings and XAML go
        /// through the property system rather than through the wrapper's accessors.
        /// </summary>
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof(string), typeof(Details), new PropertyMetadata(null));

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(Details), new PropertyMetadata(null));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(Details), new PropertyMetadata(null));

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }
    }
}
