namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// The <see cref="GetDevicePlatformID" /> method retrieves an <see cref="OSVERSIONINFO" />
	/// structure which defines the platform specific information for this device.
	/// </summary>
	public struct OSVERSIONINFO
	{
		/// <summary>
		/// Field order follows the Win32 OSVERSIONINFO layout, so reordering would misplace values
		/// filled by native code. By that convention this field holds the structure's byte size.
		/// </summary>
		internal int dwOSVersionInfoSize;
		/// <summary>
		/// Defines the major version number of the device operating system.
		/// </summary>
		public int dwMajorVersion;
		/// <summary>
		/// Defines the minor version number of the device operating system.
		/// </summary>
		public int dwMinorVersion;
		/// <summary>
		/// Defines the build number of the device operating system.
		/// </summary>
		public int dwBuildNumber;
		/// <summary>
		/// Defines the device operating system platform.
		/// </summary>
		public PlatformType dwPlatformId;
	}

	/// <summary>
	/// This enumeration defines the device operating system platform.
	/// </summary>
	public enum PlatformType
	{
		/// <summary>
		/// Targets a Windows CE operating system platform.
		/// </summary>
		VER_PLATFORM_WIN32_CE = 3
	}
}
