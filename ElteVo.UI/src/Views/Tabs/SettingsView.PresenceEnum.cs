/*
 * Adds a private three-state presence enum to the SettingsView partial class.
 */
using Avalonia.Controls;

namespace ElteVo.UI.Views.Tabs
{
    public partial class SettingsView : UserControl
    {
        private enum Presence { Online, Offline, Dnd }
    }
}
