/*
 * Holds shared routed commands as static fields so any window can bind them, and the static
 * constructor gives HideDuplicates a Ctrl+D gesture.
 */
namespace ArticleRatings
{
    using System.Windows.Input;

    public static class Command
    {
        static Command()
        {
            // Field initializers run before this body, so HideDuplicates already exists here.
            HideDuplicates.InputGestures.Add(new KeyGesture(Key.D, ModifierKeys.Control));
        }

        public static readonly RoutedCommand AddUser = new RoutedCommand();
        public static readonly RoutedCommand RemoveDuplicateStats = new RoutedCommand();
        public static readonly RoutedCommand HideDuplicates = new RoutedCommand();
        public static readonly RoutedCommand EditOptions = new RoutedCommand();
    }
}
