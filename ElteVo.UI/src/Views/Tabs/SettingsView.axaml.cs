/*
 * Holds the state for a settings view with tabs (presence, microphone meter, pending saves on a
 * dispatcher timer, input rebinding handlers, quota) and exposes static events that other code can
 * subscribe to.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ArmDot.Client;
using ElteVo.UI.Controls;
using System;
using System.Collections.Generic;

namespace ElteVo.UI.Views.Tabs
{
    [HideStrings]
    [ObfuscateControlFlow]
    public partial class SettingsView : UserControl
    {
        private Button? _activeTab;

        /// <summary>
        /// Starts as Online until something assigns it.
        /// </summary>
        private Presence _presence = Presence.Online;
        private bool _micTestRunning;
        private LevelMeter? _voiceInputMeter;

        private const string OnlineListKey = "ShowInOnlineList";
        private bool _onlineListSyncing;

        /// <summary>
        /// Created empty with the instance, so it is never null.
        /// </summary>
        private readonly Dictionary<string, int> _pendingSaves = new();
        private DispatcherTimer? _saveDebounce;

        private bool _rebinding;
        private EventHandler<Avalonia.Input.KeyEventArgs>? _rebindKeyHandler;
        private EventHandler<PointerPressedEventArgs>? _rebindPointerHandler;

        private double _quotaFraction;
        private bool _quotaBusy;

        private static Action<object>? cln;

        /// <summary>
        /// These events are static, so each handler is shared by all instances and stays referenced
        /// until it is removed.
        /// </summary>
        public static event Action<bool>? DeveloperModeChanged;
        public static event Action? LogoutRequested;
        public static event Action? ActivateLicenseRequested;
    }
}
