/*
 * Tests the note file format and its helpers. They cover a full save and load of an outline with
 * levels, colours, checks, attachments and categories, password encryption and its prompt, and an
 * older version 8 file written byte by byte. They also check ItemArray's level-based relations and
 * the trial period. Dialogs are answered by callbacks queued with Ui.Answer before the call that
 * opens them, messages shown are read back from Ui.Said, and each test writes into its own folder
 * from Ui.NewFolder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace ObveTro.Tests
{
	public class FileTests
	{
		static Item NewItem(int level, string text)
		{
			return new Item { Level = level, Text = text };
		}

		static NoteView View(string password)
		{
			// A NoteView with no main form, only there to carry the password that SaveFile uses.
			NoteView view = new NoteView(null);
			view.Password = password;
			return view;
		}

		static ItemArray Outline()
		{
			// Indexes 0 to 5 are Title, Shopping, Milk, Skimmed, Bread and Work, at levels 0, 1,
			// 2, 3, 2, 1; the relation test relies on this shape.
			ItemArray items = new ItemArray();
			items.Add(NewItem(0, "Title"));
			items.Add(NewItem(1, "Shopping"));
			items.Add(NewItem(2, "Milk"));
			items.Add(NewItem(3, "Skimmed"));
			items.Add(NewItem(2, "Bread"));
			items.Add(NewItem(1, "Work"));
			return items;
		}

		[Fact]
		public void SavedNoteLoadsWithItsLevelsColoursChecksAttachmentsAndCategories()
		{
			string path = Path.Combine(Ui.NewFolder(), "Groceries.cn");
			ItemArray items = Outline();
			items[2].ShowCheck = true;
			items[2].Check = true;
			items[2].TextColor = Color.Red;
			items[2].BackColor = Color.Yellow;
			items[2].BulletColor = Color.Blue;
			items[2].Attach = new Attachment { type = AttachmentType.Native, rtfBuffer = Encoding.ASCII.GetBytes(@"{\rtf1 milk}"), typeZoom = 3 };
			items[5].Attach = new Attachment(AttachmentType.Link, "http://example.com/work");
			CategorySet cats = new CategorySet { "Home", "Fun" };
			FileManager fm = new FileManager();
			// The static flag is true while saving so the file records hide-checked, and it is
			// reset so later tests start from false.
			OutlineControl.HideChecked = true;
			Assert.True(fm.SaveFile(path, items, View(null)));
			fm.WriteFileCategories(cats, path);
			OutlineControl.HideChecked = false;
			// A folder that is gone: the save reports its failure.
			Ui.Answer(Ui.Ok);
			// The folder does not exist, so the save fails; its message is answered by the Ok
			// queued just before.
			Assert.False(fm.SaveFile(Path.Combine(path + "-gone", "Groceries.cn"), items, View(null)));

			bool hide;
			CategorySet loadedCats;
			string password;
			// On load the title item takes the file's name without extension, so item 0 reads
			// Groceries rather than Title.
			ItemArray loaded = new FileManager().LoadFile(path, out hide, true, out loadedCats, true, out password);

			Assert.Equal(new[] { 0, 1, 2, 3, 2, 1 }, loaded.ConvertAll(i => i.Level));
			Assert.Equal("Groceries", loaded[0].Text);
			Assert.Equal("Milk", loaded[2].Text);
			Assert.True(hide);
			// Only item 2 was given a check box, so its child item 3 loads unchecked.
			Assert.True(loaded[2].ShowCheck && loaded[2].Check && !loaded[3].Check);
			// Colours are compared as ARGB values because Color equality also compares whether a
			// colour is named.
			Assert.Equal(Color.Red.ToArgb(), loaded[2].TextColor.ToArgb());
			Assert.Equal(Color.Yellow.ToArgb(), loaded[2].BackColor.ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), loaded[2].BulletColor.ToArgb());
			Assert.Equal(@"{\rtf1 milk}", Encoding.ASCII.GetString(loaded[2].Attach.rtfBuffer));
			Assert.Equal(3, loaded[2].Attach.typeZoom);
			Assert.Equal(AttachmentType.Link, loaded[5].Attach.type);
			Assert.Equal("http://example.com/work", loaded[5].Attach.path);
			// An item saved without an attachment loads with a null Attach.
			Assert.Null(loaded[1].Attach);
			Assert.Equal(cats, loadedCats);
			Assert.Equal(cats, new FileManager().ReadFileCategories(path));
			Assert.Null(password);
		}

		[Fact]
		public void EncryptedNoteOpensOnlyWithItsPassword()
		{
			string path = Path.Combine(Ui.NewFolder(), "Secret.cn");
			Assert.True(new FileManager().SaveFile(path, Outline(), View("s3cret")));
			// The outline text must not appear when the file bytes are read as UTF-16, showing the
			// items are stored encrypted.
			Assert.DoesNotContain("Shopping", Encoding.Unicode.GetString(File.ReadAllBytes(path)));

			bool hide;
			CategorySet cats;
			string password;
			// The password prompt opened by LoadFile is answered before the call.
			Ui.Answer(Ui.Type("s3cret"));
			ItemArray loaded = new FileManager().LoadFile(path, out hide, true, out cats, true, out password);
			Assert.Equal("Skimmed", loaded[3].Text);
			Assert.Equal("s3cret", password);

			// A wrong password is typed, then the error message is dismissed with Ok; the load
			// returns null.
			Ui.Answer(Ui.Type("wrong"), Ui.Ok);
			Assert.Null(new FileManager().LoadFile(path, out hide, true, out cats, true, out password));
			Assert.Contains("not the correct password", Ui.Said[Ui.Said.Count - 1]);
		}

		[Fact]
		public void WrongKeyFailsToDecrypt()
		{
			byte[] key = new byte[32], other = new byte[32], iv = new byte[16];
			// The two keys differ in one byte, and decrypting with the other key must throw
			// instead of returning data.
			other[0] = 1;
			byte[] data = EncDec.Encrypt(Encoding.Unicode.GetBytes("a password"), key, iv);
			Assert.Equal("a password", Encoding.Unicode.GetString(EncDec.Decrypt(data, key, iv)));
			Assert.Throws<System.Security.Cryptography.CryptographicException>(() => EncDec.Decrypt(data, other, iv));
		}

		/// <summary>
		/// The layout BackupExtractor writes: version 8 items, an ATT1 attachment, the categories.
		/// </summary>
		[Fact]
		public void Version8NoteWithAnAttachmentLoads()
		{
			string path = Path.Combine(Ui.NewFolder(), "Old.cn");
			byte[] rtf = Encoding.ASCII.GetBytes(@"{\rtf1 old}");
			using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
			{
				// File header: the signature, format version 8, the two flags, then an item count
				// of 2.
				bw.Write(FileManager.AnsiSignature);
				bw.Write(8);
				bw.Write(false);	// encrypted
				bw.Write(false);	// hide checked
				bw.Write(2);
				foreach (string text in new[] { "Old", "Child" })
				{
					bw.Write(2);	// item version
					// The title is at level 0 and the child at level 1.
					bw.Write(text == "Old" ? 0 : 1);
					bw.Write(true);	// open
					bw.Write(true);	// check box shown
					bw.Write(text == "Child");	// checked
					bw.Write(0x0000FF);	// text colour, stored as 0x00BBGGRR
					bw.Write(0xFFFFFF);
					bw.Write(0xFF00FF);
					FileManager.WriteString(text, bw);
				}
				// A Pocket Word attachment on the title, only its text: "Hello".
				byte[] pwi = new byte[294];
				Encoding.ASCII.GetBytes(@"{\pwi").CopyTo(pwi, 0);
				pwi[222] = 1;	// one section
				pwi[254] = 0x41;	// a text section
				pwi[262] = 5;
				Encoding.ASCII.GetBytes("Hello").CopyTo(pwi, 284);
				pwi[292] = 0x42;
				// Two attachment records of the same shape follow. They differ in the second int
				// (0, then 1), in the payload, and in the fifth of the fifteen header ints, which
				// the second sets to 2; the child item then loads with typeZoom 2.
				bw.Write(1002);
				bw.Write(0);
				bw.Write(68 + pwi.Length);
				for (int i = 0; i < 15; i++)
					bw.Write(0);
				bw.Write(pwi.Length);
				bw.Write(pwi);
				bw.Write(0);
				bw.Write(1002);
				bw.Write(1);
				bw.Write(68 + rtf.Length);
				for (int i = 0; i < 15; i++)
					bw.Write(i == 4 ? 2 : 0);
				bw.Write(0);
				bw.Write(rtf.Length);
				bw.Write(rtf);
				// The category block is the signature, the serialized set, the position where the
				// set began, and the signature again.
				bw.Write(FileManager.CatSignature);
				long bookmark = bw.BaseStream.Position;
				new CategorySet { "Work" }.Serialize(bw);
				bw.Write(bookmark);
				bw.Write(FileManager.CatSignature);
			}

			ItemArray loaded = new FileManager().LoadFile(path);
			Assert.Equal(2, loaded.Count);
			Assert.Equal("Child", loaded[1].Text);
			Assert.Equal(1, loaded[1].Level);
			Assert.True(loaded[1].Check);
			Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), loaded[1].TextColor.ToArgb());
			Assert.Equal(@"{\rtf1 old}", Encoding.ASCII.GetString(loaded[1].Attach.rtfBuffer));
			Assert.Equal(2, loaded[1].Attach.typeZoom);
			string generated = Encoding.ASCII.GetString(loaded[0].Attach.rtfBuffer);
			// The first item's non-RTF payload comes back as generated RTF that ends with its
			// text.
			Assert.StartsWith(@"{\rtf1\ansi \deff0{\fonttbl{\f0\fnil", generated);
			Assert.EndsWith(@"\f0 Hello}", generated);
			Assert.Equal(new CategorySet { "Work" }, new FileManager().ReadFileCategories(path));
		}

		[Fact]
		public void OutlineRelationsFollowTheLevels()
		{
			ItemArray items = Outline();
			Assert.True(items.IsParent(1));
			Assert.False(items.IsParent(3));
			Assert.False(items.IsParent(5));
			// Shopping's subtree runs through Milk, Skimmed and Bread up to Work at level 1, so
			// its last child is 4; a leaf such as Bread returns itself.
			Assert.Equal(4, items.LastChild(1));
			Assert.Equal(3, items.LastChild(2));
			Assert.Equal(4, items.LastChild(4));
			Assert.Equal(2, items.GetParent(3));
			Assert.Equal(1, items.GetParent(4));
			Assert.Equal(0, items.GetParent(5));
			// Skimmed counts as a child of Shopping through Milk, so descendants at any depth
			// qualify; an item is not its own child.
			Assert.True(items.IsChildOf(3, 1));
			Assert.False(items.IsChildOf(5, 1));
			Assert.False(items.IsChildOf(1, 1));
			// Search ignores case, and a search starting at 3 does not go back to Milk at index 2.
			Assert.Equal(4, items.Find("BREAD", 0));
			Assert.Equal(-1, items.Find("milk", 3));
		}

		[Fact]
		public void TrialRunsThirtyDaysAndThenExpires()
		{
			try
			{
				// 31 days since the trial start is expired and 30 days is not, so the boundary day
				// still counts as inside the trial.
				RegistryManager.WriteTime("Registration", "TrialStart", DateTime.Now.AddDays(-31));
				Assert.True(RegistryManager.IsExpired());
				RegistryManager.WriteTime("Registration", "TrialStart", DateTime.Now.AddDays(-30));
				Assert.False(RegistryManager.IsExpired());
			}
			finally
			{
				// The start is reset to now even if an assertion fails, which leaves the full 30
				// days checked below.
				RegistryManager.WriteTime("Registration", "TrialStart", DateTime.Now);
			}
			Assert.Equal(30, RegistryManager.DaysLeft());
		}
	}
}
