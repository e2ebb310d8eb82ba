/*
 * Loads native libraries and finds their symbols on macOS through libdl, implementing
 * DllLoadUtils. LoadLibrary and GetProcAddress each clear dlerror, make the call, then read
 * dlerror again and throw with its message if an error was recorded; FreeLibrary calls dlclose and
 * drops its result.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DorveLio
{
  class DllLoadUtilsMac : DllLoadUtils
  {
    [DllImport("libdl.dylib")]
    static extern IntPtr dlopen(string fileName, int flags);

    [DllImport("libdl.dylib")]
    static extern IntPtr dlsym(IntPtr handle, string symbol);

    [DllImport("libdl.dylib")]
    static extern int dlclose(IntPtr handle);

    [DllImport("libdl.dylib")]
    static extern IntPtr dlerror();

    /// <summary>
    /// RTLD_NOW makes dlopen resolve every undefined symbol before returning, so a missing
    /// dependency fails at load time.
    /// </summary>
    const int RTLD_NOW = 2; // for dlopen's flags 

    public IntPtr LoadLibrary(string fileName)
    {
      // clear previous errors if any
      dlerror();
      var res = dlopen(fileName, RTLD_NOW);
      var errPtr = dlerror();
      if (errPtr != IntPtr.Zero)
      {
        throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
      }
      return res;
    }

    public void FreeLibrary(IntPtr handle)
    {
      dlclose(handle);
    }

    public IntPtr GetProcAddress(IntPtr dllHandle, string name)
    {
      // clear previous errors if any
      dlerror();
      // dlsym can return null for a symbol that exists, so failure is judged from dlerror rather
      // than from this pointer.
      var res = dlsym(dllHandle, name);
      var errPtr = dlerror();
      if (errPtr != IntPtr.Zero)
      {
        throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
      }
      return res;
    }
  }
}
