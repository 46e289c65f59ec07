using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObveTro {
	/// <summary>
	/// The OLE drag and drop declarations FileDropTarget needs to take files dropped from the shell.
	/// </summary>
	public static class NativeMethods {

		public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

		public static bool Succeeded(int hr) {
			return hr >= 0;
		}

		public static bool Failed(int hr) {
			return hr < 0;
		}

		#region Clipboard formats

		/// <summary>
		/// The shell's registered formats for dragged files (shlobj.h names).
		/// </summary>
		public static class ShellClipboardFormats {
			public static readonly DataFormats.Format CFSTR_FILEDESCRIPTORA = DataFormats.GetFormat("FileGroupDescriptor");
			public static readonly DataFormats.Format CFSTR_FILEDESCRIPTORW = DataFormats.GetFormat("FileGroupDescriptorW");
			public static readonly DataFormats.Format CFSTR_FILECONTENTS = DataFormats.GetFormat("FileContents");
			public static readonly DataFormats.Format CFSTR_FILENAMEW = DataFormats.GetFormat("FileNameW");
		}

		[Flags]
		public enum TYMED {
			TYMED_HGLOBAL = 1,
			TYMED_FILE = 2,
			TYMED_ISTREAM = 4,
			TYMED_ISTORAGE = 8
		}

		public enum DVASPECT {
			DVASPECT_CONTENT = 1
		}

		/// <summary>
		/// Classes, not structs, so that they are passed by pointer and STGMEDIUM is filled in
		/// by GetData.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class FORMATETC {
			public ushort cfFormat;
			public IntPtr ptd;
			public DVASPECT dwAspect;
			public int lindex;
			public TYMED tymed;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class STGMEDIUM {
			public TYMED tymed;
			public IntPtr unionmember;
			public IntPtr pUnkForRelease;
		}

		#endregion

		#region File descriptors

		[StructLayout(LayoutKind.Sequential)]
		public struct SIZEL {
			public int cx;
			public int cy;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct POINTL {
			public int x;
			public int y;
		}

		/// <summary>
		/// The header of the CFSTR_FILEDESCRIPTOR block; the cItems descriptors follow it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct FILEGROUPDESCRIPTORW {
			public uint cItems;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct FILEDESCRIPTORA {
			public uint dwFlags;
			public Guid clsid;
			public SIZEL sizel;
			public POINTL pointl;
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FILEDESCRIPTORW {
			public uint dwFlags;
			public Guid clsid;
			public SIZEL sizel;
			public POINTL pointl;
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
		}

		/// <summary>
		/// A descriptor copied out of either layout, so callers need not care which one the
		/// source offered.
		/// </summary>
		public struct FILEDESCRIPTOR {
			public uint dwFlags;
			public Guid clsid;
			public SIZEL sizel;
			public POINTL pointl;
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public string cFileName;
		}

		#endregion

		#region COM interfaces

		/// <summary>
		/// IDropTarget, implemented by FileDropTarget and handed to RegisterDragDrop. The point is
		/// a POINTL passed by value, 8 bytes, hence the long.
		/// </summary>
		[ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IOleDropTarget {
			[PreserveSig]
			int OleDragEnter([In, MarshalAs(UnmanagedType.Interface)] object pDataObj, int grfKeyState, long pt, ref int pdwEffect);

			[PreserveSig]
			int OleDragOver(int grfKeyState, long pt, ref int pdwEffect);

			[PreserveSig]
			int OleDragLeave();

			[PreserveSig]
			int OleDrop([In, MarshalAs(UnmanagedType.Interface)] object pDataObj, int grfKeyState, long pt, ref int pdwEffect);
		}

		/// <summary>
		/// IDataObject, declared up to QueryGetData, the last method FileDropTarget calls; the
		/// vtable order is Windows' own.
		/// </summary>
		[ComImport, Guid("0000010E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IOleDataObject {
			[PreserveSig]
			int OleGetData(FORMATETC pFormatetc, [Out] STGMEDIUM pMedium);

			[PreserveSig]
			int OleGetDataHere(FORMATETC pFormatetc, [In, Out] STGMEDIUM pMedium);

			[PreserveSig]
			int OleQueryGetData(FORMATETC pFormatetc);
		}

		/// <summary>
		/// IStream, declared up to Read (its first method, from ISequentialStream), which is what
		/// a StreamDropped handler needs to copy the dropped contents.
		/// </summary>
		[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IStream {
			[PreserveSig]
			int Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, out int pcbRead);
		}

		/// <summary>
		/// IStorage; no method of it is called, it is only handed on to StorageDropped.
		/// </summary>
		[ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IStorage {
		}

		#endregion

		#region Functions

		[DllImport("ole32.dll")]
		public static extern int RegisterDragDrop(IntPtr hwnd, IOleDropTarget target);

		[DllImport("ole32.dll")]
		public static extern void ReleaseStgMedium(STGMEDIUM pmedium);

		[DllImport("kernel32.dll", ExactSpelling = true)]
		public static extern IntPtr GlobalLock(HandleRef hMem);

		[DllImport("kernel32.dll", ExactSpelling = true)]
		public static extern bool GlobalUnlock(HandleRef hMem);

		#endregion
	}
}
