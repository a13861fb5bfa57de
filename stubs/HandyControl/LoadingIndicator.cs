// Stand-in for the HandyControl package (not served here): only the LoadingIndicator that
// FirstView uses, shown as an indeterminate progress bar while IsActive is true.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class LoadingIndicator : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(LoadingIndicator),
            new PropertyMetadata(true, (d, e) => ((LoadingIndicator)d).Show((bool)e.NewValue)));

        public LoadingIndicator()
        {
            Width = 120;
            Height = 8;
            Show(IsActive);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        private void Show(bool active)
        {
            IsIndeterminate = active;
            Visibility = active ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
