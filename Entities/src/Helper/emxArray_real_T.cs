/*
 * Mirrors a native array header with sequential field layout for interop, holding pointers to data
 * and size buffers; canFreeData marshals as one byte.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Helper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct emxArray_real_T
    {
        public IntPtr data;
        public IntPtr size;
        public Int32 allocatedSize;
        public Int32 numDimensions;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool canFreeData;
    }
}
