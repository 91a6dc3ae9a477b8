/*
 * Keeps a WPF window inside the work area of the monitor it is on. Attach waits for
 * SourceInitialized, because the HWND exists only then. It installs a message hook that rewrites
 * the maximized size and position each time Windows asks, then clamps the window's current and
 * minimum sizes once, using the work area converted to device-independent units. The private
 * structs mirror Win32 layouts, so their field order must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using static System.Math;

namespace ModPackInstaller.Helpers
{
    internal static partial class WindowWorkArea
    {
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        internal static void Attach(Window window)
        {
            window.SourceInitialized += (_, _) =>
            {
                var source = (HwndSource)PresentationSource.FromVisual(window)!;
                source.AddHook(static (IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    // 0x0024 is WM_GETMINMAXINFO; every other message passes through unhandled.
                    if (message != 0x0024)
                        return IntPtr.Zero;

                    var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                    // Flag 2 asks for the monitor nearest the window. If the info call fails,
                    // Windows keeps its own defaults.
                    if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info))
                        return IntPtr.Zero;

                    var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                    // MaxPosition is relative to the monitor's origin. For example, with a
                    // 40-pixel taskbar at the top, Work.Top is 40 and Monitor.Top is 0, so Y is
                    // 40.
                    minMaxInfo.MaxPosition = new Int32Point
                    {
                        X = info.Work.Left - info.Monitor.Left,
                        Y = info.Work.Top - info.Monitor.Top
                    };
                    minMaxInfo.MaxSize = new Int32Point
                    {
                        X = info.Work.Right - info.Work.Left,
                        Y = info.Work.Bottom - info.Work.Top
                    };
                    // Caps the minimum tracking size at the maximized size; a 1200-pixel minimum
                    // width on a 1024-pixel-wide work area becomes 1024.
                    minMaxInfo.MinTrackSize.X = Min(minMaxInfo.MinTrackSize.X, minMaxInfo.MaxSize.X);
                    minMaxInfo.MinTrackSize.Y = Min(minMaxInfo.MinTrackSize.Y, minMaxInfo.MaxSize.Y);

                    // The struct holds only integers, so there is no old content to free before
                    // overwriting.
                    Marshal.StructureToPtr(minMaxInfo, lParam, false);
                    // Marks the message as handled so it is not processed further.
                    handled = true;
                    return IntPtr.Zero;
                });

                var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (!GetMonitorInfo(MonitorFromWindow(source.Handle, 2), ref monitor))
                    return;

                // The work area is measured in physical pixels; at 150% scaling, 1920×1040 becomes
                // 1280×693.3 units.
                var scaled = source.CompositionTarget!.TransformFromDevice.Transform(new System.Windows.Point(
                    monitor.Work.Right - monitor.Work.Left,
                    monitor.Work.Bottom - monitor.Work.Top));

                // Min only lowers values, so a window that already fits keeps its sizes.
                window.MinWidth = Min(window.MinWidth, scaled.X);
                window.MinHeight = Min(window.MinHeight, scaled.Y);
                window.Width = Min(window.Width, scaled.X);
                window.Height = Min(window.Height, scaled.Y);
            };
        }

        /// <summary>
        /// Size must be set to the struct's own size before GetMonitorInfo, as both callers do.
        /// </summary>
        private struct MonitorInfo
        {
            public int Size;
            public Rect Monitor;
            public Rect Work;
            public uint Flags;
        }

        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private struct Int32Point
        {
            public int X;
            public int Y;
        }

        private struct MinMaxInfo
        {
            /// <summary>
            /// Reserved comes first so that the later fields land at their native offsets.
            /// </summary>
            public Int32Point Reserved;
            public Int32Point MaxSize;
            public Int32Point MaxPosition;
            public Int32Point MinTrackSize;
            public Int32Point MaxTrackSize;
        }
    }
}
