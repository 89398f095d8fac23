/*
 * Loads a native library at run time and exposes two of its exports as managed delegates.
 * DllWrapper loads a module by name through Kernel32, turns exported function addresses into
 * delegates of a given type, and frees the module again. RalteroDll keeps one static wrapper. Open
 * fills OpenICSNative and CloseICSNative from RalteroDll.dll, so it must run before either field
 * is called. Close clears both fields and then releases the module.
 */
using System;
using System.Runtime.InteropServices;

namespace SolriTor
{
    public class DllWrapper
    {
        [DllImport("Kernel32")]
        public static extern IntPtr GetProcAddress(IntPtr handle, string funcname);
        [DllImport("Kernel32")]
        public static extern IntPtr LoadLibrary(string name);
        [DllImport("Kernel32")]
        public static extern IntPtr FreeLibrary(IntPtr handle);

        /// <summary>
        /// Module handle from LoadLibrary; Init sets it, GetFunctionAddress reads it and Finit
        /// resets it to zero after freeing.
        /// </summary>
        IntPtr dllHnd;
        public DllWrapper()
        {
        }


        public void Init(string moduleName)
        {
            dllHnd = LoadLibrary(moduleName);
        }

        public Delegate GetFunctionAddress(string functionName, Type delegateType)
        {
            IntPtr addr = GetProcAddress(dllHnd, functionName);
            // The raw export address is wrapped in an instance of delegateType, so the caller's
            // delegate signature must match the native export's parameters.
            return Marshal.GetDelegateForFunctionPointer(addr, delegateType);
            
        }

        public void Finit()
        {
            FreeLibrary(dllHnd);
            dllHnd = new IntPtr(0);
        }
    }

    public class RalteroDll
    {
        /// <summary>
        /// Single wrapper shared by Open and Close; it is null until Open runs.
        /// </summary>
        static DllWrapper dll;

        public static void Open()
        {
            dll = new DllWrapper();
            dll.Init("RalteroDll.dll");
            OpenICSNative = (OpenICSDelegate)dll.GetFunctionAddress("OpenICSNative", typeof(OpenICSDelegate));
            CloseICSNative = (CloseICSDelegate)dll.GetFunctionAddress("CloseICSNative", typeof(CloseICSDelegate));
        }

        public static void Close()
        {
            // The delegates are cleared before the module is freed, so later callers see null
            // rather than a delegate into an unloaded module.
            OpenICSNative = null;
            CloseICSNative = null;
            dll.Finit();
        }

        /// <summary>
        /// Both network names are passed as null-terminated UTF-16 string pointers; the int result
        /// is the native return code.
        /// </summary>
        public delegate int OpenICSDelegate([In, MarshalAs(UnmanagedType.LPWStr)] string publicNet, [In, MarshalAs(UnmanagedType.LPWStr)]string privateNet);

        public static OpenICSDelegate OpenICSNative;

        public delegate int CloseICSDelegate([In, MarshalAs(UnmanagedType.LPWStr)] string publicNet, [In, MarshalAs(UnmanagedType.LPWStr)]string privateNet);
        public static CloseICSDelegate CloseICSNative;

        /// <summary>
        /// Return codes of OpenICSNative that report sharing as on.
        /// </summary>
        public enum IcsState
        {
            SHARING_SET_ON = 0,
            SHARING_IS_ON = 1
        }

        public delegate int EnableIcsWithAssistDelegate([In, MarshalAs(UnmanagedType.Bool)] bool bPrivate);

    }
}
