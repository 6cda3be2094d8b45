using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Views
{
    /// Native GPU presenter surface. The native library owns a view that is
    /// embedded into this host and draws enqueued pixel buffers.
    ///
    /// Creation is best-effort: a null presenter, a missing view, or a library
    /// built without the presenter leaves the host with a default native view
    /// and publishes one bounded diagnostic.
    internal sealed class MacNativeVideoPresenter : NativeControlHost
    {
        private const string Lib = "ElteVoMacNative";

        /// <summary>
        /// Return codes shared with the native enqueue. RcArg is also returned locally for a zero
        /// buffer or a missing presenter.
        /// </summary>
        public const int RcOk = 0;
        public const int RcBusy = 1;
        public const int RcFail = -1;
        public const int RcArg = -2;

        private readonly object _gate = new();

        // The presenter handle is touched by both the Avalonia thread
        // (CreateNativeControlCore / DestroyNativeControlCore) and the threads
        // that enqueue frames, so every access goes through _gate.
        private nint _presenter;

        [DllImport(Lib)] private static extern nint flc_present_create();
        [DllImport(Lib)] private static extern nint flc_present_view(nint p);
        [DllImport(Lib)] private static extern int flc_present_enqueue(nint p, nint pixelBuffer, long ptsNs);
        [DllImport(Lib)] private static extern void flc_present_clear(nint p);
        [DllImport(Lib)] private static extern void flc_present_destroy(nint p);

        public bool IsReady
        {
            get
            {
                lock (_gate)
                {
                    return _presenter != IntPtr.Zero;
                }
            }
        }

        /// Best-effort native presenter view.
        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    lock (_gate)
                    {
                        // A presenter kept from an earlier create is reused rather than leaked.
                        if (_presenter == IntPtr.Zero)
                        {
                            _presenter = flc_present_create();
                        }
                        if (_presenter == IntPtr.Zero)
                        {
                            Fail("the display layer could not be created");
                            // The native calls stay inside the lock, so an enqueue cannot see a
                            // half-built presenter.
                            return base.CreateNativeControlCore(parent);
                        }
                        var view = flc_present_view(_presenter);
                        if (view != IntPtr.Zero)
                        {
                            // The presenter stays alive here; it is released in
                            // DestroyNativeControlCore.
                            return new PlatformHandle(view, "NSView");
                        }
                        // If there is no view, the presenter is released, and the host falls through
                        // to the default native view below.
                        var failedPresenter = _presenter;
                        _presenter = IntPtr.Zero;
                        flc_present_destroy(failedPresenter);
                        Fail("the display layer produced no view");
                    }
                }
                catch (DllNotFoundException)
                {
                    Fail("the native video library is missing from this install");
                }
                catch (EntryPointNotFoundException)
                {
                    Fail("the native video library is an older build without the display layer");
                }
                catch (Exception ex)
                {
                    Fail(ex.GetType().Name + ": " + ex.Message);
                }
            }
            return base.CreateNativeControlCore(parent);
        }

        /// One bounded diagnostic: availability plus the reason.
        private static void Fail(string reason)
        {
            // The message is written to StreamDiagnostics.DisplayReason and logged as a warning.
            var message = "GPU present unavailable - " + reason + ". Falling back to CPU present (one full-frame copy per frame).";
            StreamDiagnostics.DisplayReason = message;
            AppLogger.Warn("MacPresenter", message);
        }

        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            nint presenter;
            lock (_gate)
            {
                presenter = _presenter;
                // The handle is swapped out under the lock, so enqueuers stop using it before it
                // is destroyed outside the lock.
                _presenter = IntPtr.Zero;
            }
            if (presenter != IntPtr.Zero)
            {
                try { flc_present_destroy(presenter); } catch { }
                // When a presenter existed, the base destroy is skipped; the base path only runs
                // for the default fallback view.
                return;
            }
            base.DestroyNativeControlCore(control);
        }

        public int Enqueue(nint pixelBuffer, long ptsNs)
        {
            if (pixelBuffer == IntPtr.Zero) return RcArg;
            nint presenter;
            lock (_gate)
            {
                // Enqueue copies the handle and calls native code under the lock, so the
                // presenter cannot be destroyed while a frame is being handed to it.
                presenter = _presenter;
                if (presenter == IntPtr.Zero) return RcArg;
                // A native exception is reported as RcFail instead of propagating to the frame
                // producer.
                try { return flc_present_enqueue(presenter, pixelBuffer, ptsNs); }
                catch { return RcFail; }
            }
        }

        public void Clear()
        {
            nint presenter;
            lock (_gate)
            {
                presenter = _presenter;
                if (presenter == IntPtr.Zero) return;
                try { flc_present_clear(presenter); } catch { }
            }
        }
    }
}
