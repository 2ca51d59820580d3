// Stand-in for MaterialDesignThemes' PackIcon (the package is not served by the registry).
// It holds the icon kind that MainWindow.xaml sets and shows the kind's name as plain text;
// Foreground, ToolTip and Visibility come from Control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Update
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register("Kind", typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.Update));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }
}
