/*
 * Copies data between unmanaged memory and managed structures for platform invoke calls.
 * MarshalToStructArray reads a contiguous native array into a managed array, stepping by
 * Marshal.SizeOf(T). It then passes the original pointer to a callback supplied by the caller, so
 * the native buffer can be released. The two MarshalStructToPtr overloads go the other way: they
 * write one structure or an array into a new CoTaskMem block, and the caller owns that block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;


namespace Cyvoto.CertManager
{
    public static class InteropHelper
    {
        // Provides default values No allocation
        public static T[] MarshalToStructArray<T>(IntPtr pointer, int numberOfStructures, Action<IntPtr> FreeFunction)
        {
            T[] result = new T[numberOfStructures];
            // A count of zero returns the empty array without reading pointer and without calling
            // FreeFunction.
            if (numberOfStructures == 0)
            {
                return result;
            }

            // The finally block hands the buffer to FreeFunction even if PtrToStructure throws
            // partway through the array.
            try
            {
                Type t = typeof(T);
                IntPtr current = pointer;
                for (int i = 0; i < numberOfStructures; i++)
                {
                    result[i] = (T)Marshal.PtrToStructure(current, t);
                    // Elements are taken as packed at a stride of SizeOf(T), so three 16-byte
                    // entries are read at offsets 0, 16 and 32.
                    current = IntPtr.Add(current, Marshal.SizeOf(t));
                }
            }
            finally
            {
                if (FreeFunction != null)
                {
                    FreeFunction(pointer);
                }
            }
            
            return result;
        }

        // Allocates memory and is responsible for freeing it!
        public static IntPtr MarshalStructToPtr<T>(ref T structure)
        {
            int iSize = Marshal.SizeOf(structure);
            // The block must be released with Marshal.FreeCoTaskMem, after
            // Marshal.DestroyStructure if T holds marshaled strings.
            var ptr = Marshal.AllocCoTaskMem(iSize);
            Marshal.StructureToPtr(structure, ptr, false);

            return ptr;
        }

        // Allocates memory and is responsible for freeing it!
        public static IntPtr MarshalStructToPtr<T>(T[] structs)
        {
            int iSize = structs.Length;
            
            Type t = typeof(T);
            int structSize = Marshal.SizeOf(t);
            // Total bytes are element size times count, so 4 structures of 8 bytes take 32 bytes,
            // written back to back.
            var ptr = Marshal.AllocCoTaskMem(structSize * iSize);

            IntPtr current = ptr;
            for(int i = 0; i < iSize; i++)
            {
                Marshal.StructureToPtr(structs[i], current, false);
                current = IntPtr.Add(current, structSize);
            }

            return ptr;
        }
    }
}
