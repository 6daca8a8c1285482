// Stand-in for MaterialDesignThemes' PackIcon: draws the name of its Kind as text,
// on a transparent background so that the whole box takes the click.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind { SearchWeak, CloseCircle, Account, ArrowLeft, Logout }

    public class PackIcon : TextBlock
    {
        private PackIconKind kind;

        public PackIcon()
        {
            Background = Brushes.Transparent;
            TextAlignment = TextAlignment.Center;
        }

        public PackIconKind Kind
        {
            get => kind;
            set { kind = value; Text = value.ToString(); }
        }
    }
}
