using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;
using FendeNor.Engine.Diagnostics;

namespace ElteVo.UI.Services;

/// <summary>
/// libobjc interop for the macOS overlay windows. Everything is done as
/// in-process selector calls on the raw NSWindow, so no process launch is
/// needed.
///
///  1. <see cref="MakeNonActivating"/> swaps the overlay NSWindow's class at
///     runtime for a subclass whose <c>canBecomeKeyWindow</c> and
///     <c>canBecomeMainWindow</c> return NO, so clicks on the overlay don't
///     take focus away from the DAW.
///
///  2. <see cref="MakeClickThrough"/> sets <c>ignoresMouseEvents = YES</c> on
///     the host-cursor overlay NSWindow, so host clicks pass through to the
///     window underneath.
/// </summary>
internal static class MacWindowInterop
{
    /// <summary>
    /// Absolute path, so the P/Invokes bind to the system Objective-C runtime itself rather than to
    /// whatever a library search would find.
    /// </summary>
    private const string LibObjc = "/usr/lib/libobjc.A.dylib";

    [DllImport(LibObjc, EntryPoint = "object_getClass")]
    private static extern IntPtr object_getClass(IntPtr obj);

    [DllImport(LibObjc, EntryPoint = "object_setClass")]
    private static extern IntPtr object_setClass(IntPtr obj, IntPtr cls);

    [DllImport(LibObjc, EntryPoint = "objc_allocateClassPair")]
    private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

    [DllImport(LibObjc, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(IntPtr cls);

    [DllImport(LibObjc, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);

    [DllImport(LibObjc, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(LibObjc, EntryPoint = "class_getName")]
    private static extern IntPtr class_getName(IntPtr cls);

    // objc_msgSend with one signed-char arg (BOOL).
    [DllImport(LibObjc, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_setBool(IntPtr receiver, IntPtr selector, byte arg);

    /// <summary>
    /// Matches the "c@:" type encoding used below: returns a signed-char BOOL and takes self and
    /// _cmd.
    /// </summary>
    private delegate byte BoolImp(IntPtr self, IntPtr sel);

    /// <summary>
    /// One constant <c>return NO</c> IMP shared by every swizzled
    /// subclass. The delegate is held by a static field so the GC can't
    /// collect it while an NSWindow still holds the function pointer.
    /// </summary>
    private static readonly BoolImp ReturnNoImp = (_, _) => 0;

    /// <summary>
    /// Computed once, so every subclass gets the same IMP. The pointer stays valid only while
    /// ReturnNoImp is reachable, which the static field guarantees.
    /// </summary>
    private static readonly IntPtr ReturnNoPtr = Marshal.GetFunctionPointerForDelegate(ReturnNoImp);

    /// <summary>
    /// original NSWindow class → swizzled subclass. Windows that share an
    /// NSWindow class reuse one subclass, so the subclass is allocated and
    /// registered only once per original class.
    /// </summary>
    private static readonly Dictionary<IntPtr, IntPtr> SubclassCache = new();
    /// <summary>
    /// Serializes the cache miss and the class allocation. Without it, two threads could both miss,
    /// and the second objc_allocateClassPair would fail on the duplicate name.
    /// </summary>
    private static readonly object Gate = new();

    public static void MakeNonActivating(Window window)
    {
        // On other platforms this returns before any libobjc call, so callers can invoke it
        // unconditionally.
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            if (window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle h) return;
            IntPtr nsWindow = h.NSWindow;
            if (nsWindow == IntPtr.Zero) return;

            IntPtr originalClass = object_getClass(nsWindow);
            if (originalClass == IntPtr.Zero) return;

            IntPtr swizzled;
            lock (Gate)
            {
                if (!SubclassCache.TryGetValue(originalClass, out swizzled))
                {
                    // Original class name + suffix so the subclass shows up
                    // identifiably in any crash dump or `class_getName` walk.
                    string origName = Marshal.PtrToStringAnsi(class_getName(originalClass)) ?? "NSWindow";
                    swizzled = objc_allocateClassPair(originalClass, "FLCNonActivating_" + origName, IntPtr.Zero);
                    // Nothing is cached on this path, so each later call for the same class
                    // retries. The window keeps its activatable class.
                    if (swizzled == IntPtr.Zero) return; // class name already taken
                    // Adding the method on the fresh subclass shadows the inherited NSWindow
                    // implementation. The bool result is not checked.
                    class_addMethod(swizzled, sel_registerName("canBecomeKeyWindow"), ReturnNoPtr, "c@:");
                    class_addMethod(swizzled, sel_registerName("canBecomeMainWindow"), ReturnNoPtr, "c@:");
                    // Methods must be added before registration. The class must be registered
                    // before any object is switched to it.
                    objc_registerClassPair(swizzled);
                    // Cached only after registration, so the dictionary never hands out a
                    // half-built class.
                    SubclassCache[originalClass] = swizzled;
                }
            }

            // object_setClass returns the previous class — it is discarded;
            // the original class is never restored.
            object_setClass(nsWindow, swizzled);
            AppLogger.Info("MacWindowInterop", "Airspace NSWindow swizzled non-activating (canBecomeKeyWindow=NO) — overlay clicks can no longer steal focus.");
        }
        catch (Exception ex)
        {
            // Fail-soft: a failed swizzle leaves the Activated-handler
            // refocus path as the only safety.
            AppLogger.Warn("MacWindowInterop", $"MakeNonActivating failed: {ex.Message} — falling back to Activated-handler refocus.");
        }
    }

    /// <summary>
    /// Makes the whole NSWindow click-through to whatever is underneath.
    /// Used by the host-cursor overlay, which must hand every host click
    /// back instead of eating it. `ignoresMouseEvents = YES` marks the
    /// window as visual only; no per-event hit-test plumbing needed.
    /// </summary>
    public static bool MakeClickThrough(Window window)
    {
        // False tells the caller the window still receives mouse events.
        if (!OperatingSystem.IsMacOS()) return false;
        try
        {
            if (window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle h) return false;
            IntPtr nsWindow = h.NSWindow;
            if (nsWindow == IntPtr.Zero) return false;
            // setIgnoresMouseEvents: takes BOOL (signed char). 1 = YES.
            objc_msgSend_setBool(nsWindow, sel_registerName("setIgnoresMouseEvents:"), 1);
            AppLogger.Info("MacWindowInterop", "Host-cursor overlay NSWindow set ignoresMouseEvents=YES — host clicks now pass through to the DAW.");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("MacWindowInterop", $"MakeClickThrough failed: {ex.Message}");
            return false;
        }
    }
}
