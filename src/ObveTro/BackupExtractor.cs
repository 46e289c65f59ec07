using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace ObveTro
{
	/// <summary>
	/// Reads a backup made of a header (id BACKUP_START, then an Int32 and an Int64 that are
	/// skipped) followed by note records. Each record starts with the Int32 absolute offset of the
	/// next record, then BACKUP_NOTE_START and the note name.
	/// </summary>
	class BackupExtractor : ProgressDialog
	{
		const int BACKUP_NOTE_END = 1002;
		const int BACKUP_NOTE_START = 1003;
		const int BACKUP_START = 1004;
		const int BACKUP_END = 1005;
		readonly string filePath;
		FileStream input;
		BinaryReader bin;
		NoteListView parent;
		List<string> noteList;
		int extracted;

		public BackupExtractor(string path, NoteListView nlv)
		{
			filePath = path;
			Caption = "Extracting notes from backup file";
			noteList = new List<string>();
			parent = nlv;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Start();
		}

		public override int OnStart()
		{
			int count = 0;
			extracted = 0;
			bin = null;
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024);
				if (input == null)
					throw new Exception("Can't open backup file");
				bin = new BinaryReader(input);
				int id = bin.ReadInt32();
				if (id != BACKUP_START)
					throw new Exception("This is not a valid ObveTro backup file");
				bin.ReadInt32();
				bin.ReadInt64();

				int limit = (int) bin.BaseStream.Length;
				int begin = (int) bin.BaseStream.Position;
				int end = 0;

				noteList.Clear();

				// From beginning walk length, type fields, and the note name, to get a list of notes in the file
				for (int pos = begin; pos < limit; pos = end)
				{
					// A zero next-offset ends the walk. Without this check the loop would jump
					// back to the file header.
					if (pos == 0)
						break;

					// Find note, record next pos
					try
					{
						bin.BaseStream.Position = pos;
						end = bin.ReadInt32();
						id = bin.ReadInt32();
						if (id != BACKUP_NOTE_START)
							break;
						string name = FileManager.ReadString(bin);
						noteList.Add(name);
						++count;
					}
					catch
					{
						// Indicates an incomplete note on end of file
						break;
					}
				}
				if (count == 0)
				{
					MessageBox.Show("The backup file is empty");
					return 0;
				}
				if (DialogResult.OK != MessageBox.Show(string.Format("Do you really want to extract {0:D} notes from the backup file?", count),
						"ObveTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
					return 0;
				// Rewind to the first record, because OnStep reads notes sequentially from here.
				bin.BaseStream.Position = begin;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "ObveTro");
			}
			// This is also reached when opening fails or the header id is wrong, after the catch
			// above shows the error. An empty list makes Start return false.
			if (noteList.Count == 0)
			{
				Cursor.Current = Cursors.Default;
				return 0;
			}
			ProgressText = string.Format("1/{0:D}: ", count) + noteList[0];
			Cursor.Current = Cursors.Default;
			return count;
		}

		// This assumes name is valid and the note doesn't already exist
		public override int OnStep(int step)
		{
			int next = step;

			// ExtractNote reads from the current stream position, so steps must run in order
			// starting at index 0.
			if (!ExtractNote(next))
			{
				MessageBox.Show(string.Format("Extracted {0:D}", extracted) + string.Format(" notes out of {0:D} in the backup file.", noteList.Count),
				"ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return -1;
			}
			++extracted;

			if (++next < noteList.Count)
			{
				ProgressText = string.Format("{0:D}/", next + 1) + string.Format("{0:D}: ", noteList.Count) + noteList[next];
				return next;
			}

			return -1;
		}

		public override void OnStop()
		{
			if (bin != null)
				bin.Close();
			parent.RefreshNoteList();
		}

		// Returns false if we have a problem reading/writing to backup or notefolder - often out of disk space
		bool ExtractNote(int index)
		{
			long start = -1;
			string msg;
			bool result = true;
			string listedName = noteList[index];
			string name = listedName;
			try
			{
				// start is the absolute offset of the next record. For example, a record at 100
				// with a next offset of 500 leaves the position at 104, so size is 396.
				start = bin.ReadInt32();
				long size = start - bin.BaseStream.Position;
				long remaining = bin.BaseStream.Length - bin.BaseStream.Position;
				if (remaining <= 4)
					return false;

				int blockId = bin.ReadInt32();
				if (blockId != BACKUP_NOTE_START)
				{
					MainForm.Tracer.WriteLine("No more notes in backup");
					return false;
				}
				    
				name = FileManager.ReadString(bin);
				if (name != listedName)
				{
					MainForm.Tracer.WriteLine("Names don't match");
					return false;
				}
				msg = "Extracting " + name;
				MainForm.Tracer.Write(msg);

				string shortname = FileManager.MakeValidFilename(name);
				string path = FileManager.PathFromName(shortname, NoteListView.CurrentDirectory);

				long created = bin.ReadInt64();
				long written = bin.ReadInt64();
				int count = bin.ReadInt32();
				bool changed = false;
				CategorySet cards = new CategorySet();
				CategorySet master = RegistryManager.ReadCategories("Master Categories", new CategorySet());
				for (int i = 0; i < count; ++i)
				{
					long save = bin.BaseStream.Position;
					// A null result is not a category. The stream is rewound so the next field is
					// read from the same place.
					string txt = FileManager.ReadString(bin, 255);
					if (txt == null)
					{
						bin.BaseStream.Seek(save, SeekOrigin.Begin);
						break;
					}
					// Empty names and the placeholder category are dropped.
					if (!string.IsNullOrEmpty(txt) && txt != "***invalid category***")
					{
						cards.Add(txt);
						if (!master.Contains(txt))
						{
							changed = true;
							master.Add(txt);
						}
					}
				}
				// The registry is rewritten only when the backup added a new category.
				if (changed)
					RegistryManager.WriteCategories("Master Categories", master);
				string mark = FileManager.ReadAnsiString(bin);
				if (mark != "Creative Note")
					return false;
				int version = bin.ReadInt32();
				if (version > 10)
				{
					MessageBox.Show("This file is from a later version of ObveTro, please upgrade", "ObveTro");
					return false;
				}
				int rtfversion = 8;
				int bufferSize = 16384;

				// FileMode.Create replaces any existing note with the same file name.
				using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
				using (BinaryWriter bw = new BinaryWriter(output))
				{
					bw.Write(FileManager.AnsiSignature);
					bw.Write(rtfversion);

					// We read some, but don't write it out, "Creative Note" and the version
					size = start - bin.BaseStream.Position;
					while (size > 0)
					{
						// Huge files fail unless we allow in chunks, instream.read[those bytes]
						if (size < bufferSize)
							bufferSize = (int) size;
						byte[] buf = bin.ReadBytes(bufferSize);
						// A short read means the stream has ended, and this stops the loop instead
						// of spinning.
						if (buf.Length < bufferSize)
							size = 0; // We're out of data
						else 
							size -= buf.Length;
						bw.Write(buf);
					}

					// Trailer layout: marker, category count, category names, the offset of the
					// count, then the marker again. This lets a reader find the categories from
					// the end of the file.
					bw.Write(FileManager.CatSignature);
					bw.Flush();
					// Write card categories at the end of the new file
					long bookmark = bw.BaseStream.Position;
					bw.Write(cards.Count);
					foreach (string cat in cards)
						FileManager.WriteString(cat, bw);
					bw.Write(bookmark);
					bw.Write(FileManager.CatSignature);
					bw.Close();
				}

				// Dates are set after the file is closed, because writing would otherwise
				// overwrite the last-write time.
				FileInfo fi = new FileInfo(path);
				fi.LastAccessTime = DateTime.FromFileTime(written);
				fi.LastWriteTime = DateTime.FromFileTime(written);
				fi.CreationTime = DateTime.FromFileTime(created);

				msg = " - extracted";
				MainForm.Tracer.WriteLine(msg);
			}
			catch (Exception)
			{
				msg = "Failed during extraction of note " + name;
				MessageBox.Show(msg, "ObveTro");
				result = false;
			}
			try
			{
				// Seek to the next record, so it is read from its start whatever the copy consumed.
				if (start >= 0)
				{
					bin.BaseStream.Position = start;
					msg = "Positioned for next note";
					MainForm.Tracer.WriteLine(msg);
				}
			}
			catch
			{
				// Stream has ended - no more notes in backup so we're done here
				result = false;
			}
			return result;
		}
	}
}
