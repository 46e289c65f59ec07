namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// The <see cref="GetDeviceCaps" /> method returns a list of indexes into the
	/// device capabilities array. This enumeration lists the available indexes and their
	/// descriptions.
	/// </summary>
	public enum DeviceCaps : short
	{
		/// <summary>
		/// The width of the device display in millimeters.
		/// </summary>
		HorizontalSize = 4,
		/// <summary>
		/// The height of the device display in millimeters.
		/// </summary>
		VerticalSize = 6,
		/// <summary>
		/// The width of the device display in pixels.
		/// </summary>
		HorizontalResolution = 8,
		/// <summary>
		/// The height of the device display in pixels.
		/// </summary>
		VerticalResolution = 10,
		/// <summary>
		/// The number of bits of color required to display a pixel on the device.
		/// </summary>
		BitsPerPixel = 12
	}
}
