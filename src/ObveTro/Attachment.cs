using System;
using System.IO;

namespace ObveTro
{
	/// <summary>
	/// A native attachment keeps its content in buffers and zoom fields. Any other type keeps only
	/// path.
	/// </summary>
	public class Attachment : ICloneable
	{
		// Note that new Attachments must also set and serialize the drawing flag, which should be false by default
		public const int Version = 2;   // Serialization version id
		public AttachmentType type;    // Identifies how pwi should be interpreted
		public byte[] pwiBuffer;       // Pocket Word Ink (.pwi) document data
		public byte[] rtfBuffer;       // RichTextBox formatting data
		public int drawZoom;           // User zoom state in freehand drawing
		public int typeZoom;           // User zoom state in text editing
		public bool drawing;
		public string path;            // Identifies a whole document in an external format


		// Initialize a native blank attachment
		public Attachment()
		{
			pwiBuffer = null;
			rtfBuffer = null;
			drawZoom = 100;
			typeZoom = 100;
			drawing = false;
			type = AttachmentType.Native;
			path = null;
		}

		// Initialize either a whole document, or native but empty, attachment
		public Attachment(AttachmentType typeIn, string pathIn)
		{
			type = typeIn;
			if (type == AttachmentType.Native)
			{
				pwiBuffer = null;
				rtfBuffer = null;
				drawZoom = 100;
				typeZoom = 100;
				drawing = false;
			}
			path = pathIn;  // maybe ignored if type is native
		}

		// Clone one native type
		public Attachment(Attachment a)
		{
			type = a.type;
			if (type == AttachmentType.Native)
			{
				pwiBuffer = a.pwiBuffer;
				rtfBuffer = a.rtfBuffer;
				drawZoom = a.drawZoom;
				typeZoom = a.typeZoom;
				drawing = a.drawing;
			}
			else
				path = a.path;
		}

		#region ICloneable Members

		public object Clone()
		{
			// this calls copy constructor and then deep-copies buffers
			Attachment copy = new Attachment(this);
			if (pwiBuffer != null)
				copy.pwiBuffer = (byte[])pwiBuffer.Clone();
			if (rtfBuffer != null)
				copy.rtfBuffer = (byte[])rtfBuffer.Clone();
			return copy;
		}

		#endregion

		/// <summary>
		/// The tag is 1 for native and 2 otherwise. Field order must match Deserialize exactly.
		/// </summary>
		public void Serialize(BinaryWriter bin)
		{
			if (type == AttachmentType.Native)
			{
				bin.Write(1);  // Top level, type == 0

				if (pwiBuffer == null)
					bin.Write(false);
				else
				{
					bin.Write(true);
					// The length is written even when it is zero. Deserialize turns a zero length
					// into null, so an empty buffer comes back as null.
					bin.Write(pwiBuffer.Length);
					if (pwiBuffer.Length > 0)
						bin.Write(pwiBuffer, 0, pwiBuffer.Length);
				}
				if (rtfBuffer == null)
					bin.Write(false);
				else
				{
					bin.Write(true);
					bin.Write(rtfBuffer.Length);
					if (rtfBuffer.Length > 0)
						bin.Write(rtfBuffer, 0, rtfBuffer.Length);
				}

				bin.Write(drawZoom);
				bin.Write(typeZoom);
				bin.Write(drawing);
			}
			else
			{
				bin.Write(2); // Top level, type == 1
				bin.Write((int) type);
				// BinaryWriter.Write(string) throws on null, so a non-native attachment needs a
				// path.
				bin.Write(path);
			}
		}

		public void Deserialize(BinaryReader bin)
		{
			int id = bin.ReadInt32();

			// type is only read in the else branch. Native data keeps the type set by the
			// constructor.
			if (id == 1)
			{
				bool pwiPresent = bin.ReadBoolean();
				if (pwiPresent)
				{
					int size = bin.ReadInt32();
					if (size > 0)
						pwiBuffer = bin.ReadBytes(size);
					else
						pwiBuffer = null;

				}
				bool rtfPresent = bin.ReadBoolean();
				if (rtfPresent)
				{
					int size = bin.ReadInt32();
					if (size > 0)
						rtfBuffer = bin.ReadBytes(size);
					else
						rtfBuffer = null;

				}

				drawZoom = bin.ReadInt32();
				typeZoom = bin.ReadInt32();
				drawing = bin.ReadBoolean();
			}
			else
			{
				type = (AttachmentType)bin.ReadInt32();
				path = bin.ReadString();
			}
		}
	}
}
