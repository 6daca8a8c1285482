// Stand-in for MahApps.Metro's ProgressRing: an indeterminate progress bar while IsActive.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class ProgressRing : ProgressBar
    {
        public bool IsActive
        {
            get => IsIndeterminate;
            set => IsIndeterminate = value;
        }
    }
}
