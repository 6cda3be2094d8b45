/*
 * Declares the contract for a window dock controller: a Start/Stop lifecycle, pointer hooks for
 * the rail and panel that drive menu collapse, auth-driven expand and collapse, and the tracked
 * window rectangle.
 */
using Avalonia;

namespace ElteVo.UI.Views
{
    internal interface IDockController
    {
        bool IsMenuCollapsed { get; }
        PixelRect? TrackedFlPixelRect { get; }
        void Start();
        void Stop();
        void OnRailPointerEntered();
        void OnPanelPointerEntered();
        void OnPanelPointerExited();
        void ForceExpanded();
        void CollapseAfterAuth();

        // Platforms without a floating mode report false.
        public bool IsFloating => false;
    }
}
