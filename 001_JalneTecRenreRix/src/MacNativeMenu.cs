/*
 * Builds a macOS application menu through the Objective-C runtime, with an optional About item and
 * a Quit item on Command-Q, and routes their clicks back into managed delegates. Install assembles
 * NSMenu and NSMenuItem objects by sending messages, and CreateTargetInstance registers a small
 * NSObject subclass whose two action methods both point at HandleAction. The items target one
 * instance of that class, and HandleAction finds the delegate to run in the shared Actions table
 * by that instance and the selector it was called with.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace JalneTec.RenreRix
{
    internal static class MacNativeMenu
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// Bit 20 is AppKit's Command modifier flag, so the Quit item answers to Command-Q rather
        /// than a bare Q.
        /// </summary>
        private const ulong CommandModifierMask = 1UL << 20;

        /// <summary>
        /// Keyed by receiver and selector, matching the self and command pointers the runtime
        /// passes to HandleAction.
        /// </summary>
        private static readonly ConcurrentDictionary<(IntPtr target, IntPtr selector), Action> Actions = new();
        /// <summary>
        /// Kept in a static field so the delegate stays reachable for as long as native code may
        /// call the function pointer made from it.
        /// </summary>
        private static readonly ObjCMethodCallback ActionCallback = HandleAction;
        /// <summary>
        /// sel_registerName returns the same pointer for the same name, so these match the command
        /// argument HandleAction receives.
        /// </summary>
        private static readonly IntPtr AboutSelector = sel_registerName("showAbout:");
        private static readonly IntPtr QuitSelector = sel_registerName("quitApplication:");
        private static IntPtr targetInstance;
        private static bool isInstalled;

        public static void Install(string appName, Action onAbout, Action onQuit)
        {
            // isInstalled is set only after every step succeeds, so an exception thrown part way
            // leaves it false and a later call builds the menu again.
            if (!OperatingSystem.IsMacOS() || isInstalled)
            {
                return;
            }

            // The main menu's single item carries the application menu; its submenu is attached at
            // the end, after the items are added.
            IntPtr sharedApplication = SendIntPtr(objc_getClass("NSApplication"), "sharedApplication");
            IntPtr mainMenu = SendAllocInit(objc_getClass("NSMenu"));
            IntPtr appMenuItem = SendAllocInit(objc_getClass("NSMenuItem"));
            SendVoid(mainMenu, "addItem:", appMenuItem);
            SendVoid(sharedApplication, "setMainMenu:", mainMenu);

            IntPtr appMenu = SendAllocInit(objc_getClass("NSMenu"));
            targetInstance = CreateTargetInstance();
            Actions[(targetInstance, QuitSelector)] = onQuit;

            // About is registered and shown only when onAbout is not null; App passes null, so its
            // menu holds just Quit.
            if (onAbout is not null)
            {
                Actions[(targetInstance, AboutSelector)] = onAbout;
                IntPtr aboutItem = CreateMenuItem("About " + appName, AboutSelector, string.Empty);
                SendVoid(aboutItem, "setTarget:", targetInstance);
                SendVoid(appMenu, "addItem:", aboutItem);

                IntPtr separator = SendIntPtr(objc_getClass("NSMenuItem"), "separatorItem");
                SendVoid(appMenu, "addItem:", separator);
            }

            IntPtr quitItem = CreateMenuItem("Quit " + appName, QuitSelector, "q");
            SendVoid(quitItem, "setTarget:", targetInstance);
            SendVoid(quitItem, "setKeyEquivalentModifierMask:", (UIntPtr)CommandModifierMask);
            SendVoid(appMenu, "addItem:", quitItem);
            SendVoid(appMenuItem, "setSubmenu:", appMenu);

            isInstalled = true;
        }

        /// <summary>
        /// Matches the type encoding v@:@ used in CreateTargetInstance: no return value, then the
        /// receiver, the selector and the sender.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ObjCMethodCallback(IntPtr self, IntPtr command, IntPtr sender);

        [DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        [DllImport(ObjCLibrary, EntryPoint = "objc_allocateClassPair")]
        private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

        [DllImport(ObjCLibrary, EntryPoint = "objc_registerClassPair")]
        private static extern void objc_registerClassPair(IntPtr cls);

        [DllImport(ObjCLibrary, EntryPoint = "class_addMethod")]
        private static extern bool class_addMethod(IntPtr cls, IntPtr name, IntPtr imp, string types);

        [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        /// <summary>
        /// objc_msgSend has no fixed signature, so each declaration gives it one shape of arguments
        /// and return type, and each Send helper uses the one that fits its message.
        /// </summary>
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Void_UIntPtr(IntPtr receiver, IntPtr selector, UIntPtr arg1);

        private static IntPtr CreateTargetInstance()
        {
            // Reuses the class if the runtime already knows the name, since a name can be
            // registered only once per process; then no methods are added.
            IntPtr cls = objc_getClass("RenreRixNativeMenuTarget");
            if (cls == IntPtr.Zero)
            {
                cls = objc_allocateClassPair(
                    objc_getClass("NSObject"),
                    "RenreRixNativeMenuTarget",
                    IntPtr.Zero);
                if (cls == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Failed to allocate native menu target class.");
                }

                // Both selectors point at the same native function; HandleAction tells them apart
                // by the command argument.
                IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(ActionCallback);
                if (!class_addMethod(cls, AboutSelector, callbackPtr, "v@:@"))
                {
                    throw new InvalidOperationException("Failed to add About action method.");
                }
                if (!class_addMethod(cls, QuitSelector, callbackPtr, "v@:@"))
                {
                    throw new InvalidOperationException("Failed to add Quit action method.");
                }

                // Methods are added before registration, and the class can be instantiated only
                // once registered.
                objc_registerClassPair(cls);
            }

            return SendInit(SendAlloc(cls));
        }

        private static IntPtr CreateMenuItem(string title, IntPtr actionSelector, string keyEquivalent)
        {
            IntPtr itemAlloc = SendAlloc(objc_getClass("NSMenuItem"));
            IntPtr titlePtr = CreateNSString(title);
            IntPtr keyPtr = CreateNSString(keyEquivalent);
            // The title, selector and key equivalent go in as three pointer-sized arguments to the
            // allocated but not yet initialized item.
            return SendIntPtr(itemAlloc, "initWithTitle:action:keyEquivalent:", titlePtr, actionSelector, keyPtr);
        }

        private static IntPtr CreateNSString(string value)
        {
            IntPtr cls = objc_getClass("NSString");
            // stringWithUTF8String: copies the bytes into the NSString, so the unmanaged buffer is
            // freed in finally right after, also when the send throws.
            IntPtr valuePtr = Marshal.StringToCoTaskMemUTF8(value);
            try
            {
                return SendIntPtr(cls, "stringWithUTF8String:", valuePtr);
            }
            finally
            {
                Marshal.FreeCoTaskMem(valuePtr);
            }
        }

        private static void HandleAction(IntPtr self, IntPtr command, IntPtr sender)
        {
            // Pairs missing from Actions are ignored, so a message with no registered delegate
            // does nothing.
            if (Actions.TryGetValue((self, command), out Action action))
            {
                action();
            }
        }

        private static IntPtr SendAlloc(IntPtr receiver)
        {
            return SendIntPtr(receiver, "alloc");
        }

        private static IntPtr SendInit(IntPtr receiver)
        {
            return SendIntPtr(receiver, "init");
        }

        private static IntPtr SendAllocInit(IntPtr receiver)
        {
            return SendInit(SendAlloc(receiver));
        }

        private static IntPtr SendIntPtr(IntPtr receiver, string selector)
        {
            return objc_msgSend_IntPtr(receiver, sel_registerName(selector));
        }

        private static IntPtr SendIntPtr(IntPtr receiver, string selector, IntPtr arg1)
        {
            return objc_msgSend_IntPtr_IntPtr(receiver, sel_registerName(selector), arg1);
        }

        private static IntPtr SendIntPtr(IntPtr receiver, string selector, IntPtr arg1, IntPtr arg2, IntPtr arg3)
        {
            return objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(receiver, sel_registerName(selector), arg1, arg2, arg3);
        }

        private static void SendVoid(IntPtr receiver, string selector, IntPtr arg1)
        {
            objc_msgSend_Void_IntPtr(receiver, sel_registerName(selector), arg1);
        }

        private static void SendVoid(IntPtr receiver, string selector, UIntPtr arg1)
        {
            objc_msgSend_Void_UIntPtr(receiver, sel_registerName(selector), arg1);
        }
    }
}
