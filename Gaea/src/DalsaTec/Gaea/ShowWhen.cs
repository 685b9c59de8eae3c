/*
 * Shows an element only when the resource named by its attached Resource key resolves to true, and
 * collapses it otherwise.
 */
using System.Windows;

namespace DalsaTec.Gaea
{
    public static class ShowWhen
    {
        public static readonly DependencyProperty ResourceProperty =
            DependencyProperty.RegisterAttached(
                "Resource",
                typeof(string),
                typeof(ShowWhen),
                new PropertyMetadata(null, OnResourceChanged));

        public static void SetResource(DependencyObject obj, string value)
        {
            obj.SetValue(ResourceProperty, value);
        }

        public static string GetResource(DependencyObject obj)
        {
            return (string)obj.GetValue(ResourceProperty);
        }

        private static void OnResourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element)
                return;

            if (e.NewValue is not string key)
                return;

            // Before the element loads, the lookup waits for Loaded and rereads the current key
            // then, so the latest key set wins. Every later Loaded raise evaluates again.
            if (element.IsLoaded)
                Evaluate(element, key);
            else
                element.Loaded += (_, _) => { if (GetResource(element) is string current) Evaluate(element, current); };
        }

        private static void Evaluate(FrameworkElement element, string key)
        {
            var resource = element.TryFindResource(key);

            // A missing resource (TryFindResource returns null) or any non-bool value counts as
            // false, so the element is collapsed.
            bool visible = resource is bool b && b;

            element.Visibility = visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
