/*
 * Declares operations for loading a native library by file name, finding an exported symbol's
 * address in it by name, and freeing its handle.
 */
using System;
using System.IO.Compression;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;

namespace DorveLio
{
    interface DllLoadUtils
    {
        IntPtr LoadLibrary(string fileName);

        void FreeLibrary(IntPtr handle);

        IntPtr GetProcAddress(IntPtr dllHandle, string name);
    }
}
