using System;
using System.Runtime.InteropServices;

namespace ObveTro
{
	/// <summary>
	/// The Win32 SYSTEMTIME layout that GetLocalTime and GetSystemTime fill.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SYSTEMTIME
	{
		public ushort year;
		public ushort month;
		public ushort dayOfWeek;
		public ushort day;
		public ushort hour;
		public ushort minute;
		public ushort second;
		public ushort milliseconds;
	}
}
