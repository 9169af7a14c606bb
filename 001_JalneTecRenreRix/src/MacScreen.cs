/*
 * Reads the main screen's backing scale factor from AppKit through the Objective-C runtime,
 * returning null whenever it cannot get a positive value, which App turns into a scale of 1.0.
 */
using System;
using System.Runtime.InteropServices;

namespace JalneTec.RenreRix
{
    internal static class MacScreen
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Same entry point as above, declared with a double result; the caller must pick the
        /// declaration that matches the message's return type.
        /// </summary>
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern double objc_msgSend_Double(IntPtr receiver, IntPtr selector);

        public static double? GetBackingScaleFactor()
        {
            if (!OperatingSystem.IsMacOS())
            {
                return null;
            }

            try
            {
                IntPtr nsScreenClass = objc_getClass("NSScreen");
                if (nsScreenClass == IntPtr.Zero)
                {
                    return null;
                }

                IntPtr mainScreen = objc_msgSend_IntPtr(nsScreenClass, sel_registerName("mainScreen"));
                if (mainScreen == IntPtr.Zero)
                {
                    return null;
                }

                double factor = objc_msgSend_Double(mainScreen, sel_registerName("backingScaleFactor"));
                // A zero or negative factor counts as unknown, so a window is not resized to zero;
                // for example 2.0 on a Retina screen doubles 760 to 1520.
                return factor > 0.0 ? factor : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
