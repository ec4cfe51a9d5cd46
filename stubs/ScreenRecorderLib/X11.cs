// Stand-in for ScreenRecorderLib (see Recorder.cs): the X display's windows, through libX11 and libXRes.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRecorderLib
{
    /// <summary>
    /// Lists and measures X windows for the recorder through libX11 and libXRes. Every call goes
    /// through Use, which opens its own connection to the display named by DISPLAY, throws
    /// InvalidOperationException when none opens, and always closes it after the work. Windows
    /// walks the root's direct children and keeps the viewable ones. For each, it searches depth
    /// first for the first window with a non-empty title from _NET_WM_NAME or else WM_NAME, read as
    /// UTF-8 and only from 8-bit properties. It gets that window's pid from XRes, or 0 when the
    /// query fails. Size reads the window's attributes and leaves zeros when that call fails.
    /// </summary>
    internal static class X11
    {
        private const int IsViewable = 2;
        private const uint PidMask = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowAttributes
        {
            public int X, Y, Width, Height, BorderWidth, Depth;
            public IntPtr Visual, Root;
            public int Class, BitGravity, WinGravity, BackingStore;
            public IntPtr BackingPlanes, BackingPixel;
            public int SaveUnder;
            public IntPtr Colormap;
            public int MapInstalled, MapState;
            public IntPtr AllEventMasks, YourEventMask, DoNotPropagateMask;
            public int OverrideRedirect;
            public IntPtr Screen;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ClientIdSpec
        {
            public IntPtr Client;
            public uint Mask;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out WindowAttributes attributes);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr offset, IntPtr length, bool delete, IntPtr type, out IntPtr actualType, out int format, out IntPtr items, out IntPtr remaining, out IntPtr data);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libXRes.so.1")] private static extern int XResQueryClientIds(IntPtr display, IntPtr count, ref ClientIdSpec spec, out IntPtr idCount, out IntPtr ids);
        [DllImport("libXRes.so.1")] private static extern int XResGetClientPid(IntPtr value);
        [DllImport("libXRes.so.1")] private static extern void XResClientIdsDestroy(IntPtr count, IntPtr ids);

        /// <summary>
        /// The titled windows of each viewable child of the root. Under a window manager the
        /// child is a frame, and the titled client window inside it is taken instead.
        /// </summary>
        internal static List<RecordableWindow> Windows()
        {
            var windows = new List<RecordableWindow>();
            Use(display =>
            {
                foreach (IntPtr top in Children(display, XDefaultRootWindow(display)))
                {
                    if (XGetWindowAttributes(display, top, out var attributes) != 0 && attributes.MapState == IsViewable)
                    {
                        IntPtr client = Titled(display, top);
                        if (client != IntPtr.Zero)
                        {
                            windows.Add(new RecordableWindow { Handle = client, Title = Title(display, client), Pid = Pid(display, client) });
                        }
                    }
                }
            });
            return windows;
        }

        /// <summary>
        /// The window's size in pixels; zero when it no longer exists.
        /// </summary>
        internal static ScreenSize Size(IntPtr window)
        {
            var size = new ScreenSize();
            Use(display =>
            {
                if (XGetWindowAttributes(display, window, out var attributes) != 0)
                {
                    size.Width = attributes.Width;
                    size.Height = attributes.Height;
                }
            });
            return size;
        }

        private static void Use(Action<IntPtr> work)
        {
            IntPtr display = XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                throw new InvalidOperationException("Cannot open X display " + Environment.GetEnvironmentVariable("DISPLAY"));
            }
            try
            {
                work(display);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        private static List<IntPtr> Children(IntPtr display, IntPtr window)
        {
            var children = new List<IntPtr>();
            if (XQueryTree(display, window, out _, out _, out IntPtr list, out int count) != 0 && list != IntPtr.Zero)
            {
                for (int i = 0; i < count; i++)
                {
                    children.Add(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                }
                XFree(list);
            }
            return children;
        }

        private static IntPtr Titled(IntPtr display, IntPtr window)
        {
            if (!string.IsNullOrEmpty(Title(display, window)))
            {
                return window;
            }
            foreach (IntPtr child in Children(display, window))
            {
                IntPtr found = Titled(display, child);
                if (found != IntPtr.Zero)
                {
                    return found;
                }
            }
            return IntPtr.Zero;
        }

        private static string Title(IntPtr display, IntPtr window)
        {
            return Text(display, window, "_NET_WM_NAME") ?? Text(display, window, "WM_NAME");
        }

        private static string Text(IntPtr display, IntPtr window, string property)
        {
            IntPtr atom = XInternAtom(display, property, false);
            if (XGetWindowProperty(display, window, atom, IntPtr.Zero, (IntPtr)1024, false, IntPtr.Zero, out _, out int format, out IntPtr items, out _, out IntPtr data) != 0 || data == IntPtr.Zero)
            {
                return null;
            }
            var bytes = new byte[format == 8 ? items.ToInt32() : 0];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            XFree(data);
            return bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The pid of the client that created the window, as the X server knows it.
        /// </summary>
        private static int Pid(IntPtr display, IntPtr window)
        {
            var spec = new ClientIdSpec { Client = window, Mask = PidMask };
            if (XResQueryClientIds(display, (IntPtr)1, ref spec, out IntPtr count, out IntPtr ids) != 0)
            {
                return 0;
            }
            int pid = 0;
            for (int i = 0; i < count.ToInt32() && pid <= 0; i++)
            {
                // Each XResClientIdValue: a 16-byte spec, a long length, then the value pointer.
                pid = XResGetClientPid(ids + i * 32);
            }
            XResClientIdsDestroy(count, ids);
            return pid;
        }
    }
}
