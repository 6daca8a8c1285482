// Stand-in for XamlRadialProgressBar's RadialProgressBar: a plain progress bar with the same Value and Foreground.
using System.Windows.Controls;

namespace XamlRadialProgressBar
{
    public class RadialProgressBar : ProgressBar
    {
    }
}
