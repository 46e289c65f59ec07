/*
 * Holds one outline item's level, check and expand flags, three colors, text and optional
 * Attachment, and copies or stores it. Clone goes through CopyProperties, shares the text string
 * and deep-copies the attachment through its own Clone. Serialize and Deserialize must keep the
 * same field order, with the attachment behind a presence flag.
 */
using System;
using System.Drawing;
using System.IO;

namespace ObveTro
{
	public class Item : System.ICloneable
	{
		public const int Version = 2;
		public int Level;
		public bool ShowCheck;
		public bool Open;
		public bool Check;
		public Color TextColor;
		public Color BackColor;
		public Color BulletColor;
		public string Text;
		public Attachment Attach;

		public Item() 
		{
			Level = 0;
			ShowCheck = false;
			Check = false;
			Open = true;
			TextColor = Color.Black;
			BulletColor = Color.FromArgb(255, 0, 255);
			BackColor = Color.White;
			Text = null;
			Attach = null;
		}

		public Item(int level, bool showCheck, bool check, bool open, Color textColor, Color backColor, Color bulletColor, string text, Attachment attach)
		{
			Level = level;
			ShowCheck = showCheck;
			Check = check;
			Open = open;
			TextColor = textColor;
			BulletColor = bulletColor;
			BackColor = backColor;
			Text = text;
			Attach = attach;
		}

		/// <summary>
		/// Copies only the level, flags and colors; Text and Attach stay as they are, so callers
		/// set those separately, as Clone does.
		/// </summary>
		public void CopyProperties(Item item)
		{
			Level = item.Level;
			ShowCheck = item.ShowCheck;
			Check = item.Check;
			Open = item.Open;
			TextColor = item.TextColor;
			BulletColor = item.BulletColor;
			BackColor = item.BackColor;
		}

		public object Clone()
		{
			Item i = new Item();
			i.CopyProperties(this);
			i.Text = Text;
			if (Attach != null)
				i.Attach = (Attachment)Attach.Clone();
			return i;
		}

		// Save/Load here for use by ItemArray
		public void Serialize(BinaryWriter bin)
		{
			// The version goes first so a reader can tell the layout; Deserialize reads and
			// discards it.
			bin.Write(Version);

			bin.Write(Level);
			bin.Write(ShowCheck);
			bin.Write(Open);
			bin.Write(Check);
			bin.Write(TextColor.ToArgb());
			bin.Write(BackColor.ToArgb());
			bin.Write(BulletColor.ToArgb());
			bin.Write(Text);
			if (Attach != null)
			{
				bin.Write(true);
				Attach.Serialize(bin);
			}
			else
				bin.Write(false);
		}

		public void Deserialize(BinaryReader bin)
		{
			// Skips the version written by Serialize; the fields below follow the written order,
			// with Open read before Check.
			bin.ReadInt32();

			Level = bin.ReadInt32();
			ShowCheck = bin.ReadBoolean();
			Open = bin.ReadBoolean();
			Check = bin.ReadBoolean();
			// Colors are stored as ARGB ints; any read with alpha below 255 is made opaque below
			// while keeping its RGB, so 0x00FF0000 reads back as opaque red.
			TextColor = Color.FromArgb(bin.ReadInt32());
			BackColor = Color.FromArgb(bin.ReadInt32());
			BulletColor = Color.FromArgb(bin.ReadInt32());
			// Repair any color issues
			if (TextColor.A < 255)
				TextColor = Color.FromArgb(255, TextColor);
			if (BackColor.A < 255)
				BackColor = Color.FromArgb(255, BackColor);
			if (BulletColor.A < 255)
				BulletColor = Color.FromArgb(255, BulletColor);

			Text = bin.ReadString();

			// A false flag sets Attach to null, replacing any attachment the item held before.
			bool hasAttach = bin.ReadBoolean();
			if (hasAttach)
			{
				Attach = new Attachment();
				Attach.Deserialize(bin);
			}
			else
				Attach = null;
		}
	}
}
