/*
 * Wraps SHGetFileInfo to fetch a file type's small or large shell icon and return it as a managed
 * Icon owned by the caller. Both methods pass SHGFI_USEFILEATTRIBUTES with zero attributes, so the
 * shell picks the icon from the name alone and the path need not exist.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Drawing;

namespace ObveTro
{
    public class Shell32
    {
        #region Win32 interop

        internal const uint SHGFI_ICON = 0x000000100;     // get icon
        internal const uint SHGFI_LARGEICON = 0x000000000;    // get large icon
        internal const uint SHGFI_SMALLICON = 0x000000001;    // get small icon

        internal const int SHGFI_USEFILEATTRIBUTES = 0x000000010;

        /// <summary>
        /// The fixed ByValTStr lengths of 256 and 80 give the struct a fixed size, which
        /// Marshal.SizeOf supplies as cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbFileInfo,
            uint uFlags
            );

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int DestroyIcon(IntPtr hIcon);

        #endregion

        /// <summary>
        /// The private constructor leaves only the static icon helpers usable.
        /// </summary>
        private Shell32() { }

        public static Icon GetSmallIcon(string fileName)
        {
            SHFILEINFO info = new SHFILEINFO();
            SHGetFileInfo(fileName, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

            // Clone gives an icon independent of the shell's handle, so that handle can be
            // destroyed straight away.
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            DestroyIcon(info.hIcon);
            return icon;
        }

        public static Icon GetLargeIcon(string fileName)
        {
            SHFILEINFO info = new SHFILEINFO();
            // SHGFI_LARGEICON is zero, so this call differs from the small-icon one only by
            // leaving out SHGFI_SMALLICON.
            SHGetFileInfo(fileName, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES);

            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            DestroyIcon(info.hIcon);
            return icon;
        }

    }
}
