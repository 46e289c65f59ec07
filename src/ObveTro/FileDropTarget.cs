/*
 * Lets a control accept files dragged in from the shell: it answers the OLE drop-target callbacks,
 * tells an IDropTargetControl owner what happens, and raises events carrying the dropped data. On
 * drag enter it checks whether the data object offers a file-group descriptor. If so, it passes
 * the first descriptor's name (or, failing that, the plain filename format) to the owner and
 * chooses a Copy effect, which drag-over then keeps reporting. On drop, a non-empty descriptor
 * list leads to fetching each non-directory file's contents by index and raising StreamDropped or
 * StorageDropped. Otherwise the plain filename is raised through FilenameDropped. The shared state
 * is cachedEffect: it is reset on enter, leave and drop and handed back to OLE through pdwEffect.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObveTro {
	/// <summary>
	/// FileDropTarget receives files dropped from the shell
	/// </summary>
	public class FileDropTarget :
		NativeMethods.IOleDropTarget {

		private IDropTargetControl owner;
		/// <summary>
		/// Effect chosen during drag enter and reported on every drag-over; None tells the source
		/// the drop is not accepted.
		/// </summary>
		private DragDropEffects cachedEffect;

		public FileDropTarget(IDropTargetControl owner) {
			this.owner = owner;
			this.cachedEffect = DragDropEffects.None;
		}

		/// <summary>
		/// Reads the filename clipboard format as a null-terminated UTF-16 string from locked
		/// global memory, copying it into a managed string before the memory is unlocked and the
		/// medium released.
		/// </summary>
		private string GetFilename(NativeMethods.IOleDataObject dataObject) {
			NativeMethods.STGMEDIUM stgmedium = new NativeMethods.STGMEDIUM();

			NativeMethods.FORMATETC format = new NativeMethods.FORMATETC();
			format.cfFormat = (ushort) NativeMethods.ShellClipboardFormats.CFSTR_FILENAMEW.Id;
			format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
			// An lindex of -1 asks for the whole data rather than a single item.
			format.lindex = -1;
			format.ptd = IntPtr.Zero;
			format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL | NativeMethods.TYMED.TYMED_ISTREAM | NativeMethods.TYMED.TYMED_ISTORAGE | NativeMethods.TYMED.TYMED_FILE;
			dataObject.OleGetData(format, stgmedium);

			string filename;
			IntPtr p = NativeMethods.GlobalLock(new System.Runtime.InteropServices.HandleRef(null, stgmedium.unionmember));
			unsafe
			{
				// The char* constructor reads characters up to the first null terminator.
				filename = new string((char*)p);
			}
			NativeMethods.GlobalUnlock(new System.Runtime.InteropServices.HandleRef(null, stgmedium.unionmember));
			NativeMethods.ReleaseStgMedium(stgmedium);

			return filename;
		}

		#region NativeMethods.IOleDropTarget Members
		/// <summary>
		/// Copy is offered only when the data object advertises a descriptor format.
		/// GetFileDescriptorArray returns an empty array rather than null when it cannot read
		/// descriptors, so the first branch covers both an empty and an unreadable group by falling
		/// back to the plain filename format.
		/// </summary>
		int NativeMethods.IOleDropTarget.OleDragEnter(object pDataObj, int grfKeyState, long pt, ref int pdwEffect) {
			cachedEffect = DragDropEffects.None;

			if (QueryGetFileDescriptorArray((NativeMethods.IOleDataObject)pDataObj)) {
				NativeMethods.IOleDataObject dataObject = (NativeMethods.IOleDataObject)pDataObj;
				NativeMethods.FILEDESCRIPTOR[] files = GetFileDescriptorArray(dataObject);
				if (files == null || files.Length == 0) {
					cachedEffect = DragDropEffects.Copy;
					string filename = GetFilename(dataObject);
					owner.DragEnter(filename);
				} else {
					// Only the first name is passed to the owner, even when several files are
					// dragged.
					NativeMethods.FILEDESCRIPTOR file = files[0];
					string filename = file.cFileName;
					cachedEffect = DragDropEffects.Copy;
					owner.DragEnter(filename);
				}
			}

			pdwEffect = (int)cachedEffect;
			// Always returns 0; whether the drop is accepted is signalled only through pdwEffect.
			return 0;
		}

		int NativeMethods.IOleDropTarget.OleDragOver(int grfKeyState, long pt, ref int pdwEffect) {
			// Repeats the effect chosen at enter, so the feedback stays the same while the pointer
			// moves.
			pdwEffect = (int)cachedEffect;
			owner.DragOver();
			return 0;
		}

		int NativeMethods.IOleDropTarget.OleDragLeave() {
			cachedEffect = DragDropEffects.None;
			owner.DragLeave();
			return 0;
		}

		/// <summary>
		/// With descriptors present, Copy is reported only when every file's contents were
		/// delivered. The filename fallback always notifies and activates the owner but leaves the
		/// effect at None.
		/// </summary>
		int NativeMethods.IOleDropTarget.OleDrop(object pDataObj, int grfKeyState, long pt, ref int pdwEffect) {
			cachedEffect = DragDropEffects.None;

			int res;
			NativeMethods.IOleDataObject dataObject = (NativeMethods.IOleDataObject)pDataObj;
			NativeMethods.FILEDESCRIPTOR[] files = GetFileDescriptorArray(dataObject);

			if (files != null && files.Length > 0) {
				// CopyFileContents stops at the first file whose contents cannot be fetched.
				res = CopyFileContents(dataObject, files);

				if (NativeMethods.Succeeded(res)) {
					owner.DragDrop();
					cachedEffect = DragDropEffects.Copy;

					owner.Activate();
				}
			} else {
				string filename = GetFilename(dataObject);
				SaveFilename(filename);
				owner.DragDrop();

				owner.Activate();
			}

			pdwEffect = (int)cachedEffect;
			return 0;
		}
		#endregion

		/// <summary>
		/// Tries the Unicode descriptor format first, then the ANSI one, and converts either into
		/// the common FILEDESCRIPTOR shape. Returns an empty array when neither format is available
		/// or parsing throws.
		/// </summary>
		public static NativeMethods.FILEDESCRIPTOR[] GetFileDescriptorArray(NativeMethods.IOleDataObject dataObject) {
			int res;
			NativeMethods.FILEDESCRIPTOR[] rgelt;

			NativeMethods.FORMATETC format = new NativeMethods.FORMATETC();
			NativeMethods.STGMEDIUM stgmedium = new NativeMethods.STGMEDIUM();

			format.cfFormat = (ushort)NativeMethods.ShellClipboardFormats.CFSTR_FILEDESCRIPTORW.Id;
			format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
			format.lindex = -1;
			format.ptd = IntPtr.Zero;
			format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL;
			res = dataObject.OleGetData(format, stgmedium);

			Type descriptorType;
			if (NativeMethods.Succeeded(res)) {
				descriptorType = typeof(NativeMethods.FILEDESCRIPTORW);
			}
			else {
				format = new NativeMethods.FORMATETC();
				format.cfFormat = (ushort)NativeMethods.ShellClipboardFormats.CFSTR_FILEDESCRIPTORA.Id;
				format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
				format.lindex = -1;
				format.ptd = IntPtr.Zero;
				format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL;
				res = dataObject.OleGetData(format, stgmedium);
				
				if (NativeMethods.Succeeded(res)) {
					descriptorType = typeof(NativeMethods.FILEDESCRIPTORA);
				}
				else {
					return new NativeMethods.FILEDESCRIPTOR[0];
				}
			}

			System.Runtime.InteropServices.HandleRef href = new System.Runtime.InteropServices.HandleRef(null, stgmedium.unionmember);
			IntPtr ptr = NativeMethods.GlobalLock(href);

			try {
				// The group header is read as FILEGROUPDESCRIPTORW for both formats; only its
				// cItems count and its marshalled size, used as the offset of the first record,
				// are taken from it.
				NativeMethods.FILEGROUPDESCRIPTORW fgd = (NativeMethods.FILEGROUPDESCRIPTORW)Marshal.PtrToStructure(ptr, typeof(NativeMethods.FILEGROUPDESCRIPTORW));

				rgelt = new NativeMethods.FILEDESCRIPTOR[fgd.cItems];

				ptr = (IntPtr)(((long)ptr) + Marshal.SizeOf(fgd));

				for (int i = 0; i < fgd.cItems; i++) {
					// Both layouts are read from the same address on each pass, and only the one
					// matching descriptorType is copied.
					NativeMethods.FILEDESCRIPTORA fda = (NativeMethods.FILEDESCRIPTORA)Marshal.PtrToStructure(ptr, typeof(NativeMethods.FILEDESCRIPTORA));
					NativeMethods.FILEDESCRIPTORW fdw = (NativeMethods.FILEDESCRIPTORW)Marshal.PtrToStructure(ptr, typeof(NativeMethods.FILEDESCRIPTORW));

					rgelt[i] = new NativeMethods.FILEDESCRIPTOR();
					
					if (descriptorType == typeof(NativeMethods.FILEDESCRIPTORW)) {
						rgelt[i].dwFlags = fdw.dwFlags;
						rgelt[i].clsid = fdw.clsid;
						rgelt[i].sizel = fdw.sizel;
						rgelt[i].pointl = fdw.pointl;
						rgelt[i].dwFileAttributes = fdw.dwFileAttributes;
						rgelt[i].ftCreationTime = fdw.ftCreationTime;
						rgelt[i].ftLastAccessTime = fdw.ftLastAccessTime;
						rgelt[i].ftLastWriteTime = fdw.ftLastWriteTime;
						rgelt[i].nFileSizeHigh = fdw.nFileSizeHigh;
						rgelt[i].nFileSizeLow = fdw.nFileSizeLow;
						rgelt[i].cFileName = fdw.cFileName;
					} else {
						rgelt[i].dwFlags = fda.dwFlags;
						rgelt[i].clsid = fda.clsid;
						rgelt[i].sizel = fda.sizel;
						rgelt[i].pointl = fda.pointl;
						rgelt[i].dwFileAttributes = fda.dwFileAttributes;
						rgelt[i].ftCreationTime = fda.ftCreationTime;
						rgelt[i].ftLastAccessTime = fda.ftLastAccessTime;
						rgelt[i].ftLastWriteTime = fda.ftLastWriteTime;
						rgelt[i].nFileSizeHigh = fda.nFileSizeHigh;
						rgelt[i].nFileSizeLow = fda.nFileSizeLow;
						rgelt[i].cFileName = fda.cFileName;
					}
					// Steps by the marshalled size of the detected descriptor type, so ANSI and
					// Unicode records are each walked with their own width.
					ptr = (IntPtr)(((long)ptr) + Marshal.SizeOf(descriptorType));
				}
			}
			catch {
				// Any marshalling failure throws away partly built results.
				rgelt = new NativeMethods.FILEDESCRIPTOR[0];
			}

			NativeMethods.GlobalUnlock(href);
			NativeMethods.ReleaseStgMedium(stgmedium);

			return rgelt;
		}

		private int CopyFileContents(NativeMethods.IOleDataObject dataObject, NativeMethods.FILEDESCRIPTOR[] files) {
			// Starts as E_FAIL, so a list holding only directories leaves the result failed. For
			// example, two folders are both skipped, OleDrop sees the failure and never calls
			// DragDrop.
			int res = unchecked((int)0x80004005);
			NativeMethods.STGMEDIUM stgmedium = new NativeMethods.STGMEDIUM();

			if (files.Length > 0) {
				for (int i = 0; i < files.Length; i++) {
					string filename = files[i].cFileName;

					// skip directories
					if ((files[i].dwFileAttributes & NativeMethods.FILE_ATTRIBUTE_DIRECTORY) != NativeMethods.FILE_ATTRIBUTE_DIRECTORY) {
						// get the file contents
						res = SaveToFile(dataObject, NativeMethods.ShellClipboardFormats.CFSTR_FILECONTENTS, i, filename);
						if (NativeMethods.Failed(res)) {
							break;
						}
					}
				}

				NativeMethods.ReleaseStgMedium(stgmedium);
			}

			return res;
		}

		/// <summary>
		/// Fetches one file's contents, selected by its position in the descriptor array, and
		/// raises it as a stream or storage event. Returns the OleGetData result unless the medium
		/// is HGLOBAL or a handler throws.
		/// </summary>
		private int SaveToFile(NativeMethods.IOleDataObject pdata, DataFormats.Format cfFormat, int index, string filename) {
			int res;

			NativeMethods.FORMATETC format = new NativeMethods.FORMATETC();
			NativeMethods.STGMEDIUM stgmedium = new NativeMethods.STGMEDIUM();

			format.cfFormat = (ushort)cfFormat.Id;
			format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
			// lindex picks which file of the group to fetch, using the same index as the
			// descriptor array.
			format.lindex = index;
			format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL | NativeMethods.TYMED.TYMED_ISTORAGE | NativeMethods.TYMED.TYMED_ISTREAM;

			// use the requested storage medium
			res = pdata.OleGetData(format, stgmedium);

			if (NativeMethods.Failed(res)) {
				return res;
			}

			try {
				// Only stream and storage media are raised to listeners. An HGLOBAL result has no
				// listener to take it, so it is reported as a failure.
				switch (stgmedium.tymed) {
					case NativeMethods.TYMED.TYMED_ISTREAM:
						// Wraps the raw interface pointer from the medium as a managed IStream
						// before raising the event.
						SaveStreamToStream(filename, (NativeMethods.IStream)Marshal.GetTypedObjectForIUnknown(stgmedium.unionmember, typeof(NativeMethods.IStream)));
						break;
					case NativeMethods.TYMED.TYMED_ISTORAGE:
						SaveStorageToStream(filename, (NativeMethods.IStorage)Marshal.GetTypedObjectForIUnknown(stgmedium.unionmember, typeof(NativeMethods.IStorage)));
						break;
					case NativeMethods.TYMED.TYMED_HGLOBAL:
						res = unchecked((int)0x80004005);
						break;
				}
			}
			catch {
				res = unchecked((int)0x80004005);
			}

			// The medium is released only after the event handlers have returned.
			NativeMethods.ReleaseStgMedium(stgmedium);

			return res;
		}

		/// <summary>
		/// StreamDropped and StorageDropped are raised once per delivered file from SaveToFile;
		/// FilenameDropped is raised only by the filename fallback in OleDrop.
		/// </summary>
		public event StorageDroppedHandler StorageDropped;
		public event StreamDroppedHandler StreamDropped;
		public event FilenameDroppedHandler FilenameDropped;

		public void SaveFilename(string filename) {
			// With no subscriber the dropped filename is ignored.
			if (FilenameDropped != null) {
				FilenameDropped(this, filename);
			}
		}

		public void SaveStreamToStream(string filename, NativeMethods.IStream stream) {
			if (StreamDropped != null) {
				StreamDropped(this, filename, stream);
			}
		}

		public void SaveStorageToStream(string filename, NativeMethods.IStorage storage) {
			if (StorageDropped != null) {
				StorageDropped(this, filename, storage);
			}
		}

		/// <summary>
		/// Only asks whether a descriptor format is available, without fetching data. ANSI is
		/// checked first, then Unicode, the reverse of GetFileDescriptorArray's order, and the
		/// method returns true if either is offered.
		/// </summary>
		public static bool QueryGetFileDescriptorArray(NativeMethods.IOleDataObject dataObject) {
			int res;
			NativeMethods.FORMATETC format = new NativeMethods.FORMATETC();

			format.cfFormat = (ushort)NativeMethods.ShellClipboardFormats.CFSTR_FILEDESCRIPTORA.Id;
			format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
			format.lindex = -1;
			format.ptd = IntPtr.Zero;
			format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL;
			res = dataObject.OleQueryGetData(format);

			// If supports ANSI, then return.
			if (NativeMethods.Succeeded(res))
				return true;

			format.cfFormat = (ushort)NativeMethods.ShellClipboardFormats.CFSTR_FILEDESCRIPTORW.Id;
			format.dwAspect = NativeMethods.DVASPECT.DVASPECT_CONTENT;
			format.lindex = -1;
			format.ptd = IntPtr.Zero;
			format.tymed = NativeMethods.TYMED.TYMED_HGLOBAL;
			res = dataObject.OleQueryGetData(format);

			// If supports Unicode, return.
			if (NativeMethods.Succeeded(res))
				return true;

			return false;
		}

	}//end of class

}//end of ns
