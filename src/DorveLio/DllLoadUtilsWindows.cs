/*
 * Loads and frees native libraries and finds their exports on Windows through kernel32,
 * implementing DllLoadUtils explicitly so each member forwards to the same-named P/Invoke
 * declaration; a failed load or lookup reaches the caller as IntPtr.Zero.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DorveLio
{
  public class DllLoadUtilsWindows : DllLoadUtils
  {
    [DllImport("kernel32")]
    static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll")]
    static extern int FreeLibrary(IntPtr handle);

    [DllImport("kernel32.dll")]
    static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

    void DllLoadUtils.FreeLibrary(IntPtr handle)
    {
      FreeLibrary(handle);
    }

    IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
    {
      return GetProcAddress(dllHandle, name);
    }

    IntPtr DllLoadUtils.LoadLibrary(string fileName)
    {
      return LoadLibrary(fileName);
    }
  }
}
