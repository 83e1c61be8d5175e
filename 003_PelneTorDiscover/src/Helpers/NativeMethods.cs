using System.Runtime.InteropServices;

namespace PelneTor.Discover.Helpers
{
    /// <summary>
    /// The Bool marshalling turns the native BOOL return into a bool.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>Frees a GDI object, such as the HBITMAP of a Bitmap turned into a WPF image.</summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
