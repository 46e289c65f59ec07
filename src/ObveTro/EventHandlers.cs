/*
 * Delegate signatures that each pass a sender and a file name, plus the data as bytes, a native
 * storage or a native stream.
 */
namespace ObveTro {
	public delegate void DroppedByteArrayAvailableHandler(object sender, string filename, byte[] bytes);
	
	public delegate void FilenameDroppedHandler(object sender, string filename);
	
	public delegate void StorageDroppedHandler(object sender, string filename, NativeMethods.IStorage storage);

	public delegate void StreamDroppedHandler(object sender, string filename, NativeMethods.IStream stream);
}
