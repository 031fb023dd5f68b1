// Stand-in of SimHub's settings interface (SimHub is the host program and can't be had here): a
// plug-in class that implements it gives SimHub the WPF control of its settings page.
using System.Windows.Controls;
using System.Windows.Media;

namespace SimHub.Plugins
{
    public interface IWPFSettingsV2
    {
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }
}
