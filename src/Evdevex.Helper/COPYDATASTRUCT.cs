/*
 * Declares a struct with the field order of the Win32 COPYDATASTRUCT, with its text payload
 * marshaled as a pointer to a null-terminated ANSI string.
 */
using System.Runtime.InteropServices;

namespace Evdevex.Helper
{
#pragma warning disable SYSLIB1054 // Використовуйте "LibraryImportAttribute" замість "DllImportAttribute", щоб створити маршалінг коду під час компіляції
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        /// <summary>
        /// Nothing here computes this length from lpData, so the caller must set it to the byte
        /// count of the payload.
        /// </summary>
        public int cbData;
        [MarshalAs(UnmanagedType.LPStr)]
        public string lpData;
    }
#pragma warning restore SYSLIB1054 // Використовуйте "LibraryImportAttribute" замість "DllImportAttribute", щоб створити маршалінг коду під час компіляції
}
