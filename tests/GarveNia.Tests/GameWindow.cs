// Finds a top-level window by its title on the test's X display and closes it the way a window
// manager's close button does (a WM_DELETE_WINDOW message), so the game stand-in ends as if the
// player closed it.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace GarveNia.Tests
{
    internal static class GameWindow
    {
        /// <summary>Waits up to the timeout for a window with this title and closes it.</summary>
        internal static bool Close(string title, TimeSpan timeout)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return false;
            try
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < timeout)
                {
                    IntPtr window = Find(display, XDefaultRootWindow(display), title);
                    if (window != IntPtr.Zero)
                    {
                        // An XEvent is 24 longs; a ClientMessage fills type, serial, send_event,
                        // display, window, message_type, format and then its data.
                        var message = new long[24];
                        message[0] = 33;
                        message[3] = display.ToInt64();
                        message[4] = window.ToInt64();
                        message[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
                        message[6] = 32;
                        message[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
                        XSendEvent(display, window, false, IntPtr.Zero, message);
                        XFlush(display);
                        return true;
                    }
                    Thread.Sleep(250);
                }
                return false;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        /// <summary>
        /// Waits for a window with this title and types the text into it, then Return, as key
        /// events; the window's focused control receives them.
        /// </summary>
        internal static bool Type(string title, string text, TimeSpan timeout)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return false;
            try
            {
                var clock = Stopwatch.StartNew();
                IntPtr window = IntPtr.Zero;
                while (window == IntPtr.Zero && clock.Elapsed < timeout)
                {
                    Thread.Sleep(500);
                    window = Find(display, XDefaultRootWindow(display), title);
                }
                if (window == IntPtr.Zero) return false;
                foreach (string key in text.Select(letter => letter.ToString()).Concat(new[] { "Return" }))
                {
                    // An XKeyEvent: type, serial, send_event, display, window, root, subwindow,
                    // time, x and y, root x and y, then state with the key code.
                    var message = new long[24];
                    message[3] = display.ToInt64();
                    message[4] = window.ToInt64();
                    message[5] = XDefaultRootWindow(display).ToInt64();
                    message[10] = (long)XKeysymToKeycode(display, XStringToKeysym(key)) << 32;
                    message[11] = 1;
                    foreach (long type in new long[] { 2, 3 })
                    {
                        message[0] = type;
                        XSendEvent(display, window, true, (IntPtr)3, message);
                    }
                    XFlush(display);
                    Thread.Sleep(100);
                }
                return true;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        private static IntPtr Find(IntPtr display, IntPtr window, string title)
        {
            IntPtr name;
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero)
            {
                bool match = Marshal.PtrToStringAnsi(name) == title;
                XFree(name);
                if (match) return window;
            }
            IntPtr root, parent, children;
            uint count;
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0) return IntPtr.Zero;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    IntPtr found = Find(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), title);
                    if (found != IntPtr.Zero) return found;
                }
                return IntPtr.Zero;
            }
            finally
            {
                if (children != IntPtr.Zero) XFree(children);
            }
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] message);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XStringToKeysym(string name);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    }
}
