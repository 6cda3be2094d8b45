using System;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ElteVo.UI.Views
{
    public partial class HostRadialMenuWindow
    {
        public HostRadialMenuWindow()
        {
            InitializeComponent();
            AttachTransitions();
            ConfigureSegments();
            SetClosedState();

            // The XAML declares no handlers; the window's events are wired here.
            Opened += Window_Opened;
            Closed += Window_Closed;
            KeyDown += Window_KeyDown;
            AddHandler(PointerPressedEvent, Window_PointerPressed, RoutingStrategies.Tunnel);
            CenterButton.Click += CenterButton_Click;
            CenterButton.PointerEntered += CenterButton_PointerEntered;
            CenterButton.PointerExited += CenterButton_PointerExited;
        }
    }
}
