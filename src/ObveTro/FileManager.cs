/*
 * Reads and writes outline note files. A file holds a length-prefixed signature, an Int32 version,
 * some flags, an optional encrypted password check and then the item data, and may end with a
 * category block that a trailer at the end of the file points to. LoadFile walks the header
 * version by version, then hands the body to ItemArray.Deserialize (version 9 and later) or parses
 * the older item list and tagged attachment blocks itself. The encrypted, key and IV fields are
 * set by LoadFile or SaveFile and then used by the string and attachment helpers, so those helpers
 * must run after the header is handled. The static helpers name, locate and time-stamp note files
 * and turn old attachment data into RTF.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ObveTro
{
	internal class FileManager
	{
		/// <summary>
		/// SaveFile writes this with BinaryWriter.Write(char[]), one byte per character here. The
		/// leading carriage return is byte 13, which ReadAnsiString takes as the length of the 13
		/// signature characters after it, so the text read back equals FileSignature.
		/// </summary>
		public static char[] AnsiSignature =
		{
			'\r',
			'C',
			'r',
			'e',
			'a',
			't',
			'i',
			'v',
			'e',
			' ',
			'N',
			'o',
			't',
			'e'
		};

		/// <summary>
		/// MakeValidFilename replaces each of these characters with a period.
		/// </summary>
		private static char[] invalidChars =
		{
			'"',
			',',
			'\\',
			'[',
			']',
			':',
			';',
			'=',
			',',
			'/',
			'?',
			'*',
			'<',
			'>' };

		private const int	bufferSize = 1024;
		
		/// <summary>
		/// SaveFile always writes this value, and LoadFile rejects any file whose version is
		/// higher.
		/// </summary>
		public const int FileVersion = 10;
		public const string FileSignature = "Creative Note";

		/// <summary>
		/// Holds the password typed into the dialog during the last encrypted LoadFile; it is
		/// compared with the password stored in the file.
		/// </summary>
		private string password;
		private string currentPath;    //< file for the object
		/// <summary>
		/// Holds the 32-byte key from DeriveKey. LoadFile or SaveFile must set it before any
		/// encrypted string or attachment is read or written.
		/// </summary>
		private byte[] key;
		/// <summary>
		/// Tells whether the file being loaded or saved is encrypted. ReadAttachment and
		/// WriteAttachment branch on it, so it must match the current file.
		/// </summary>
		private bool encrypted;
		/// <summary>
		/// This IV is used for every encryption and decryption here: each encrypted string, each
		/// attachment buffer and the body stream.
		/// </summary>
		private byte[] IV = new byte[16];


		
		
		
		
		
		
		
		/// <summary>
		/// Starts with no file, no password and encryption off; key stays null until DeriveKey
		/// runs.
		/// </summary>
		public FileManager()
		{
			currentPath = null;
			encrypted = false;
			password = null;
		}

		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Loads without asking for a password and without reading categories, so an encrypted file
		/// returns null with no message.
		/// </summary>
		public ItemArray LoadFile(string path)
		{
			bool hideChecked;
			CategorySet cats;
			string pass;

			ItemArray items = LoadFile(path, out hideChecked, false, out cats, false, out pass);
			
			
			if (cats != null)
				cats.Clear();

			return items;
		}
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Marks the 12-byte trailer at the end of a file (an 8-byte offset, then this value) and
		/// also a current-format category block. In files before version 9 it also ends the run of
		/// tagged attachment blocks.
		/// </summary>
		public const int CatSignature = 0x43214321;	// Creative Categories
		/// <summary>
		/// WriteFileCategories writes this in front of the category data, and ReadFileCategories
		/// reads such a block back with CategorySet.Deserialize.
		/// </summary>
		private const int catSignature1 = 0x43224322;	// Creative Categories Old 1
		



		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// The header is read in this order: signature, version, an extra Boolean only in version
		/// 7, the encrypted flag from version 3, the encrypted password when encrypted, the
		/// hide-checked flag from version 2, then the item body. It shows a message and returns
		/// null for a bad signature, a newer version, a cancelled or wrong password, or a
		/// decryption failure. With getPassword false an encrypted file returns null silently. On
		/// success the path is remembered and the first item's text becomes the file name.
		/// </summary>
		public ItemArray LoadFile(string path, out bool hideCheckedOut, bool getCategories, out CategorySet catsOut, bool getPassword, out string passwordOut)
		{
			passwordOut = null;
			hideCheckedOut = false;
			catsOut = null;
			ItemArray items = new ItemArray();
			
			try
			{
				
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize))
				using (BinaryReader binary = new BinaryReader(stream))
			
				{
					try
					{
						string signature = ReadAnsiString(binary);
						if (signature != FileSignature)
						{
							MessageBox.Show("This is not a ObveTro file");
							return null;
						}
						int version = binary.ReadInt32();
						if (version > FileVersion)
						{
							MessageBox.Show("This file is from a later version of ObveTro - please upgrade");
							return null;
						}
						
						

						// Version 7 stores one extra Boolean that nothing uses; it must still be
						// read so the reads after it stay aligned.
						if (version == 7)
							binary.ReadBoolean();

						encrypted = false;
						if (version >= 3)
							encrypted = binary.ReadBoolean();
						
						
						
						if (encrypted)
						{
							if (getPassword == false)
								return null;

							AskPasswordDialog passwordDialog = new AskPasswordDialog();
							if (passwordDialog.ShowDialog() != DialogResult.OK)
								return null;

							password = passwordDialog.Password;
							// The key must be set before ReadEncryptedString, which decrypts with
							// it.
							key = DeriveKey(password);

							string filePass;
							// The file stores its own password, encrypted with a key derived from
							// that password. A wrong key either fails to remove the padding,
							// throwing CryptographicException, or decrypts to a different string;
							// both count as a wrong password.
							try
							{
								
								filePass = ReadEncryptedString(binary);
								if (password != filePass)
								{
									MessageBox.Show("That is not the correct password");
									return null;
								}
							}
							catch (CryptographicException)
							{
								MessageBox.Show("That is not the correct password");
								return null;
							}
							passwordOut = password;
						}
						
						if (getPassword)
                            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
						hideCheckedOut = (version >= 2) ? binary.ReadBoolean() : false;

						if (version >= 9)
						{
							if (encrypted)
							{
								
								
								try
								{
									// Everything after the plain header is one encrypted stream,
									// so the decryptor starts reading at the file stream's current
									// position, just past the header.
									using (Rijndael rijndael = Rijndael.Create())
									{
										rijndael.Key = key;
										rijndael.IV = IV;
										// The true argument leaves the file stream open after the
										// CryptoStream is disposed, because ReadFileCategories
										// still seeks in it.
										using (CryptoStream crypto = new CryptoStream(stream, rijndael.CreateDecryptor(), CryptoStreamMode.Read, true))
										using (BinaryReader cryptread = new BinaryReader(crypto))
										{
											items.Deserialize(cryptread);
											// The items are already read at this point, so errors
											// from closing the crypto reader are ignored instead
											// of failing the load.
											try
											{
												cryptread.Close();      // may throw exception about not finished crypto block
											}
											catch (CryptographicException)
											{
											}
											catch (ArgumentNullException)
											{
											}
										}
									}
								}
								catch (CryptographicException)
								{
									MessageBox.Show("The note could not be decrypted", "ObveTro");
									return null;
								}
								catch (ArgumentNullException)
								{
									MessageBox.Show("The note could not be decrypted", "ObveTro");
									return null;
								}
								
							}
							else
							{
								
								items.Deserialize(binary);
							}
						}
						else
						{
							// Files before version 9 hold an item count, one record per item, then
							// tagged blocks up to the end of the file or a CatSignature tag. A
							// count below 1 is rejected.
							int itmCount = binary.ReadInt32();
							if (itmCount < 1)
								throw new Exception("This is not a valid ObveTro file");
							
                            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

							// For example, 100 items give a capacity of 125.
							items.Capacity = (itmCount * 5) / 4;		// about 80% full once loaded

							
							for (int i = 0; i < itmCount; ++i)
							{
								
								// Item version 1 has no bullet colour, version 2 adds one, and
								// anything higher is rejected.
								int itemVersion = binary.ReadInt32();	// itemversion of current item
								if (itemVersion > 2)
								{
									MessageBox.Show("This file is from a later version of ObveTro - please upgrade");
									return null;
								}
								int level = binary.ReadInt32();
								bool open = binary.ReadBoolean();
								bool showCheck = binary.ReadBoolean();
								bool check = binary.ReadBoolean();
								Color textColor = ReadColor(binary);
								Color backColor = ReadColor(binary);
								Color bulletColor;
								if (itemVersion >= 2)
									bulletColor = ReadColor(binary, NoteView.DefaultBulletColor);
								else
									bulletColor = NoteView.DefaultBulletColor;
								
								
								// Text is stored in one of three ways: encrypted files use
								// Int32-prefixed encrypted UTF-16, versions before 4 use the one-
								// or two-byte ASCII length prefix, and the rest use Int32-prefixed
								// UTF-16 with no length limit.
								string text = "";
								if (encrypted)
									text = ReadEncryptedString(binary);
								else if (version < 4)
									text = ReadAnsiString(binary);
								else
									text = ReadString(binary, -1);

								Item item = new Item(level, showCheck, check, open, textColor,
									backColor, bulletColor, text, null);
								items.Add(item);
							}
							
							
							
							
							// Each block has a 12-byte header: tag, item index and body size.
							// After the body the reader seeks to the header start plus size plus
							// 12, so unknown tags and partly read bodies are skipped. For example,
							// a block starting at 500 with size 88 puts the next header at 600.
							long streamPos = binary.BaseStream.Position;
							while (streamPos < binary.BaseStream.Length)
							{
								int tag = binary.ReadInt32();
								if (tag == CatSignature)
									break;

								int index = binary.ReadInt32();
								int size = binary.ReadInt32();
								switch (tag)
								{
								case 1001:      // "ATT0"
									// An index at or past the item count is ignored, and the seek
									// below still skips its body.
									if (index < itmCount)
										items[index].Attach = ReadAttachment(binary, size, 1001);
									break;

								case 1002:      // "ATT1"
									if (index < itmCount)
										items[index].Attach = ReadAttachment(binary, size, 1002);
									break;
								}
								streamPos += size + 12;
								binary.BaseStream.Seek(streamPos, SeekOrigin.Begin);
							}							
						}

						currentPath = path;
						items[0].Text = NameFromPath(path);	// set title

						
						if (getCategories)
						{
							// ReadFileCategories seeks to the trailer itself and closes the reader
							// when it is done.
							catsOut = ReadFileCategories(binary);
							
							
						}
					}
					catch(CryptographicException)
					{
						MessageBox.Show("The note could not be decrypted", "ObveTro");
						return null;
					}
					finally
					{
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
						binary.Close();
						stream.Close();
					}
				}
			}
			catch (FileNotFoundException)
			{
				MessageBox.Show("The file could not be found", "ObveTro" );
			}
			catch (System.IO.DirectoryNotFoundException)
			{
				MessageBox.Show("The file directory could not be accessed", "ObveTro");
			}
			catch (System.UnauthorizedAccessException)
			{
				MessageBox.Show("Access to this file directory is not permitted", "ObveTro");
			}
			catch (System.IO.IOException)
			{
				MessageBox.Show("An input error occurred", "ObveTro");
				return null;
			}
			catch
			{
				MessageBox.Show("Unable to access file. Please refresh your note list and try again.", "ObveTro");
				return null;
			}
			
			return items;
		}

		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Writes a file at FileVersion: signature, version, encrypted flag, the password encrypted
		/// with its own key when parent has a non-empty password, the hide-checked flag, then the
		/// serialized items. The items are one encrypted stream when a password is set. Returns
		/// false for an empty path, a null argument, a CryptographicException or a caught I/O
		/// error; the I/O errors also show a message. FileMode.Create truncates an existing file,
		/// so a category block added earlier by WriteFileCategories is not carried over.
		/// </summary>
		public bool SaveFile(string path, ItemArray items, NoteView parent)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			if (items == null)
				return false;
			if (parent == null)
				return false;

			bool success = true;

			try
			{
				using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
				using (BinaryWriter binary = new BinaryWriter(stream))
				{
					CryptoStream crypto = null;
					BinaryWriter cryptwrite = null;
					try
					{
						

						binary.Write(AnsiSignature);
						binary.Write(FileVersion);

						// Setting encrypted and key here lets WriteEncryptedString and any
						// attachment writing use them.
						if (parent.Password != null && parent.Password != "")
						{
							encrypted = true;
							key = DeriveKey(parent.Password);

							binary.Write(encrypted);
							WriteEncryptedString(parent.Password, binary);
						}
						else
						{
							encrypted = false;
							binary.Write(encrypted);
						}

						binary.Write(OutlineControl.HideChecked); // version 2
						// Flush sends the plain header to the file before the CryptoStream wraps
						// the same stream, so the header stays unencrypted ahead of the encrypted
						// body.
						binary.Flush();
						
						if (encrypted)
						{
							Rijndael rijndael = Rijndael.Create();
							rijndael.Key = key;
							rijndael.IV = IV;
							crypto = new CryptoStream(stream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);
							cryptwrite = new BinaryWriter(crypto);

							items.Serialize(cryptwrite);			// serialize all data to end of stream
						}
						else
						{
							
							items.Serialize(binary);
						}

					}
					catch (CryptographicException)
					{
						success = false;
					}
					finally
					{
						// The crypto writer is closed first so the final padded block is written
						// before the file writer and stream are closed.
						if (cryptwrite != null)
							cryptwrite.Close();
						
						if (crypto != null)
						{
							crypto.Close();
							crypto.Clear();
						}

						binary.Close();
						stream.Close();
						
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
					}
				}
				
			}
			catch (FileNotFoundException)
			{
				MessageBox.Show("The file could not be found", "ObveTro");
				success = false;
			}
			catch (DirectoryNotFoundException)
			{
				MessageBox.Show("The file directory could not be accessed", "ObveTro");
				success = false;
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("Access to this file directory is not permitted", "ObveTro");
				success = false;
			}
			catch (IOException)
			{
				MessageBox.Show("An input / output error occurred", "ObveTro");
				success = false;
			}
			
			return success;
		}

		
		
		
		/// <summary>
		/// Takes red from the low byte, green from the next byte and blue from the third; the top
		/// byte is ignored, so the colour is always opaque. For example, 0x00FF8040 gives red 0x40,
		/// green 0x80 and blue 0xFF.
		/// </summary>
		public Color ReadColor(BinaryReader bin)
		{
			int i = bin.ReadInt32();

			int red = i & 0xFF;
			int green = (i >> 8) & 0xFF;
			int blue = (i >> 16) & 0xFF;
			return Color.FromArgb(red, green, blue);
		}
		
		
		/// <summary>
		/// Uses the same layout, but a stored -1 means no colour and returns deflt.
		/// </summary>
		public Color ReadColor(BinaryReader bin, Color deflt)
		{
			int i = bin.ReadInt32();
			if (i == -1)
				return deflt;

			int red = i & 0xFF;
			int green = (i >> 8) & 0xFF;
			int blue = (i >> 16) & 0xFF;
			return Color.FromArgb(red, green, blue);
		}

		
		/// <summary>
		/// Writes the value of Color.ToArgb as a single Int32.
		/// </summary>
		public void WriteColor(Color color, BinaryWriter bin)
		{
			bin.Write(color.ToArgb());
		}

		
		
		
		
		
		/// <summary>
		/// Reads an Int32 byte count, then that many UTF-16 bytes. A count of 0 or less gives an
		/// empty string and reads nothing more; there is no upper bound on the count.
		/// </summary>
		public static string ReadString(BinaryReader bin)
		{
			int size = bin.ReadInt32();
			string str = "";
			if (size < 1)
				return str;
			
			byte[] bytes = bin.ReadBytes(size);
			str = BytesToString(bytes);
			return str;
		}

		
		
		
		
		
		/// <summary>
		/// Writes the UTF-16 byte count, then the bytes; for example, "ab" writes 4 and then four
		/// bytes.
		/// </summary>
		public static void WriteString(string str, BinaryWriter bin)
		{
			byte[] b = StringToBytes(str);
			int byteCount = b.Length;
			bin.Write(byteCount);
			bin.Write(b);
		}
		
		
		
		
		
		
		
		/// <summary>
		/// Works like ReadString, but when maxLength is positive and the count is larger it returns
		/// null after reading only the count, leaving the bytes unread. A maxLength of 0 or less
		/// means no limit.
		/// </summary>
		public static string ReadString(BinaryReader bin, int maxLength)
		{
			int size = bin.ReadInt32();
			string str = "";

			if (maxLength > 0 && size > maxLength)
				return null;

			if (size < 1)
				return str;

			byte[] bytes = bin.ReadBytes(size);
			str = BytesToString(bytes);
			return str;
		}

		
		
		
		
		
		/// <summary>
		/// The length takes one or two bytes. If the first byte's top bit is clear, that byte is
		/// the length (0 to 127). Otherwise the length is its low seven bits plus the second byte
		/// times 128; for example, 0x85 then 0x02 gives 5 + 256 = 261. The bytes are decoded as
		/// ASCII.
		/// </summary>
		public static string ReadAnsiString(BinaryReader bin)
		{
			int b1 = 0;
			int b2 = 0;
			int size = 0;
			string str = "";

			
			b1 = bin.ReadByte();
			if (b1 == -1)
				return str;
			int bitSet = (b1 & 0x80);
			if (bitSet != 0)
			{
				b2 = bin.ReadByte();
				if (b2 == -1)
					return str;

				size = (b1 & 0x7F) + (b2 << 7);
			}
			else
				size = b1;

			byte[] bytes = bin.ReadBytes(size);
			Encoding ansi = Encoding.ASCII;
			Char[] chars = new Char[ansi.GetCharCount(bytes, 0, bytes.Length)];	// convert byte array to Unicode array
			ansi.GetChars(bytes, 0, bytes.Length, chars, 0);
			str = new string(chars);

			return str;
		}

		
		/// <summary>
		/// Reads an Int32 ciphertext length and the ciphertext, decrypts it with key and IV, then
		/// decodes UTF-16 and trims trailing NULs. A length below 1 returns an empty string without
		/// decrypting.
		/// </summary>
		private string ReadEncryptedString(BinaryReader bin)
		{
			string str = "";
			int nbytes = bin.ReadInt32();
			if (nbytes < 1)
				return str;

			byte[] encbuffer = bin.ReadBytes(nbytes);
			byte[] buffer = EncDec.Decrypt(encbuffer, key, IV);

			str = BytesToString(buffer);
			return str;
		}

		/// <summary>
		/// Encrypts the UTF-16 bytes with key and IV, then writes the ciphertext length followed by
		/// the ciphertext. The key must already be set.
		/// </summary>
		private void WriteEncryptedString(string str, BinaryWriter bin)
		{
			byte[] b = StringToBytes(str);

			byte[] encb = EncDec.Encrypt(b, key, IV);

			int byteCount = encb.Length;
			bin.Write(byteCount);
			bin.Write(encb);
		}
		
		
		
		
		/// <summary>
		/// Builds a 32-byte key from two SHA-1 hashes of the UTF-16 password: all 20 bytes of the
		/// hash of the password, then the first 12 bytes of the hash of the password with a fixed
		/// suffix added. The same password always gives the same key, which is what lets LoadFile
		/// check the stored password.
		/// </summary>
		private byte[] DeriveKey(string password)
		{
			byte[] buffer = StringToBytes(password);
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			byte[] hash = sha1.ComputeHash(buffer);

			string saltedPassword = password + "#@!%";
			buffer = StringToBytes(saltedPassword);
			byte[] hash2 = sha1.ComputeHash(buffer);

			byte[] hash3 = new byte[32];
			for (int i = 0; i < 20; ++i)			// 256-bit key
				hash3[i] = hash[i];
			for (int i = 20; i < 32; ++i)
				hash3[i] = hash2[i-20];

			return hash3;
		}

		

		
		
		
		
		/// <summary>
		/// Uses UTF-16 little-endian, two bytes per character.
		/// </summary>
		public static byte[] StringToBytes(string str)
		{
			return System.Text.Encoding.Unicode.GetBytes(str);
		}

		
		
		
		
		
		/// <summary>
		/// Returns an empty string for null. Trailing NUL characters are removed, so a buffer
		/// ending in zero bytes decodes to the text before them.
		/// </summary>
		public static string BytesToString(byte[] buffer)
		{
			if (buffer == null)
				return "";

			string s = System.Text.Encoding.Unicode.GetString(buffer, 0, buffer.Length);
			s = s.TrimEnd(new char[]{'\0'});      // remove null-termination
			return s;
		}

		/// <summary>
		/// Reads an Int32 count, then that many ReadString entries; a count below 1 gives an empty
		/// set.
		/// </summary>
		private CategorySet ReadCategories(BinaryReader bin)
		{
			int count = bin.ReadInt32();
			CategorySet set = new CategorySet();
			if (count < 1)
				return set;

			
			for (int i = 0; i < count; ++i)
			{
				
				string str = ReadString(bin);
				set.Add(str);
			}
			return set;
		}

		/// <summary>
		/// A null set is written as a count of 0, so a reader sees an empty set; otherwise the set
		/// writes itself.
		/// </summary>
		private void WriteCategories(CategorySet set, BinaryWriter bin)
		{
			
			if (set == null)
			{
				bin.Write(0);
				return;
			}
			set.Serialize(bin);
		}
		
		/// <summary>
		/// Opens the file read-only and hands it to the reader overload.
		/// </summary>
		public CategorySet ReadFileCategories(string path)	// legacy only
		{
			CategorySet set;
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize))
			using (BinaryReader binary = new BinaryReader(stream))
			{
				set = ReadFileCategories(binary);
				binary.Close();
			}
			return set;
		}
		
		
		
		
		
		/// <summary>
		/// The last 4 bytes must equal CatSignature, and the 8 bytes before them hold the offset of
		/// the category data. If that offset is below length minus 12, the 4 bytes just before it
		/// pick CategorySet.Deserialize or ReadCategories. A missing trailer or any exception gives
		/// an empty set. The reader is closed in every case, so the caller cannot use the stream
		/// afterwards.
		/// </summary>
		public CategorySet ReadFileCategories(BinaryReader binary)
		{
			CategorySet set = new CategorySet();
			try
			{
				long len = binary.BaseStream.Length;
				binary.BaseStream.Seek(len - 4, SeekOrigin.Begin);
				int signature = binary.ReadInt32();
				if (signature == CatSignature)
				{
					// After reading the last four bytes the position is at the end of the file, so
					// moving back 12 lands on the 8-byte offset.
					binary.BaseStream.Seek(-12, SeekOrigin.Current);
					long catStart = binary.ReadInt64();		// next 8 bytes have relative offset to catStart
					
					if (catStart < binary.BaseStream.Length - 12)
					{
						binary.BaseStream.Seek(catStart - 4, SeekOrigin.Begin);
						signature = binary.ReadInt32();
						if (signature == catSignature1)		// legacy only
						{
							set.Deserialize(binary);
						}
						else if (signature == CatSignature)
							set = ReadCategories(binary);
					}
				}
			}
			catch {}
			finally
			{
				if (binary != null)
					binary.Close();
			}
			return set;
		}
		
		
		
		
		
		public void WriteFileCategories(CategorySet set, string path)
		{
			try
			{
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, bufferSize))
				using (BinaryWriter binary = new BinaryWriter(stream))
				{
					WriteFileCategories(set, binary);
					binary.Close();
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to change note categories.", "ObveTro");
			}

		}
		
		
		
		
		
		/// <summary>
		/// Writes catSignature1, the set, then a trailer holding the data offset and CatSignature.
		/// The new block goes where the old block's signature was, at the end of a file with no
		/// trailer, or over the last four bytes of a trailer whose offset is out of range. The file
		/// is never shortened, so trailers repeat until the old end is reached: an old end of 1000
		/// and a first trailer ending at 990 give one more ending at 1002. Disposing the reader
		/// closes the writer's stream.
		/// </summary>
		public void WriteFileCategories(CategorySet set, BinaryWriter writer)
		{
			using (Stream stream = writer.BaseStream)
			using (BinaryReader reader = new BinaryReader(stream))
			{
				long len = reader.BaseStream.Length;
				reader.BaseStream.Seek(len - 4, SeekOrigin.Begin);
				int signature = reader.ReadInt32();
				long catStart;
				if (signature == CatSignature)
				{
					reader.BaseStream.Seek(-12, SeekOrigin.Current);
					catStart = reader.ReadInt64();		// next 8 bytes have relative offset to catStart
					
					if (catStart < reader.BaseStream.Length - 12)
					{
						reader.BaseStream.Seek(catStart - 4, SeekOrigin.Begin);
					}
				}
			
				long currentPos = reader.BaseStream.Position;

				long endStream = writer.BaseStream.Length;
				writer.BaseStream.Seek(currentPos, SeekOrigin.Begin);		// position at end of note data
				writer.Write(catSignature1);
				WriteCategories(set, writer);
				
				
				
				

				// Adding 4 skips the catSignature1 value, so the offset points at the set data;
				// this matches the readers' seek to catStart - 4.
				writer.Write(currentPos+4);	// offset to start of category set data
				writer.Write(CatSignature);

				while (writer.BaseStream.Position < endStream)
				{
					writer.Write(currentPos + 4);	// offset to start of category set data
					writer.Write(CatSignature);
				}
			}
		}

		
		
		
		
		
		
		
		
		/// <summary>
		/// Reads a body laid out as WriteAttachment writes it: 15 Int32 fields (60 bytes), keeping
		/// only the drawing flag, typeZoom and drawZoom. Type 1001 then holds one buffer filling
		/// the rest of the body (bodyLength - 60). Type 1002 holds a length-prefixed pwiBuffer and
		/// a length-prefixed rtfBuffer. Buffers are decrypted when encrypted is set, and a missing
		/// RTF buffer is built with GenerateRTF.
		/// </summary>
		private Attachment ReadAttachment(BinaryReader bin, int bodyLength, int type)
		{
			Attachment attach = new Attachment();

			bin.ReadInt32();
			attach.drawing = (0 == bin.ReadInt32()) ? false : true;

			bin.ReadInt32();

			bin.ReadInt32();
			
			attach.typeZoom = bin.ReadInt32();
			
			bin.ReadInt32();
			bin.ReadInt32();
			bin.ReadInt32();
			bin.ReadInt32();
			bin.ReadInt32();
			
			attach.drawZoom = bin.ReadInt32();
			
			bin.ReadInt32();
			bin.ReadInt32();
			bin.ReadInt32();
			bin.ReadInt32();
			int typeSize;
			switch (type)
			{
			case 1001:      // "ATT0" legacy
				typeSize = bodyLength - 60;
				byte[] pwi = bin.ReadBytes(typeSize);
				if (encrypted)
				{
					attach.pwiBuffer = EncDec.Decrypt(pwi, key, IV);
				}
				else
					attach.pwiBuffer = pwi;
				attach.rtfBuffer = GenerateRTF(attach.pwiBuffer);
				break;

			case 1002:      // "ATT1"
				int lenPwi = bin.ReadInt32();
				if (lenPwi > 0)
				{
					byte[] pwibuf = bin.ReadBytes(lenPwi);
					if (encrypted)
					{
						attach.pwiBuffer = EncDec.Decrypt(pwibuf, key, IV);
					}
					else
						attach.pwiBuffer = pwibuf;
				}
				int lenRtf = bin.ReadInt32();
				if (lenRtf > 0)
				{
					byte[] rtfbuf = bin.ReadBytes(lenRtf);
					if (encrypted)
					{
						attach.rtfBuffer = EncDec.Decrypt(rtfbuf, key, IV);
					}
					else
						attach.rtfBuffer = rtfbuf;
				}
				else
					attach.rtfBuffer = GenerateRTF(attach.pwiBuffer);
				break;
			}

			return attach;
		}

		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Writes a tag-1002 block: tag, item index and body size, then 15 Int32 fields, then
		/// length-prefixed pwiBuffer and rtfBuffer, both encrypted when encrypted is set. The 68
		/// counts the 60 field bytes plus the two 4-byte lengths, so buffers of 100 and 300 bytes
		/// give 468. A null attachment writes nothing, and an exception shows a message, possibly
		/// after part of a block was written.
		/// </summary>
		private void WriteAttachment(int index, Attachment att, BinaryWriter bin)
		{
			if (att == null)
				return;
			
			try
			{
				byte[] pwibuf;
				if (att.pwiBuffer != null)
				{
					if (encrypted)
					{
						pwibuf = EncDec.Encrypt(att.pwiBuffer, key, IV);
					}
					else
						pwibuf = att.pwiBuffer;
				}
				else
					pwibuf = att.pwiBuffer;
				
				byte[] rtfbuf;
				if (att.rtfBuffer != null)
				{
					if (encrypted)
					{
						rtfbuf = EncDec.Encrypt(att.rtfBuffer, key, IV);
					}
					else
						rtfbuf = att.rtfBuffer;
				}
				else
					rtfbuf = att.rtfBuffer;
				bin.Write(1002);	// "ATT1"

				bin.Write(index);

				int pwiSize = (pwibuf == null) ? 0 : pwibuf.Length;
				int rtfSize = (rtfbuf == null) ? 0 : rtfbuf.Length;
				int size = 68 + pwiSize + rtfSize;

				bin.Write(size);
				bin.Write(pwiSize);	// size of pwi buffer
				
				
				bin.Write((att.drawing) ? 1 : 0);		// attachFlags
				
				bin.Write(15);            // type add header
				
				bin.Write(2);						// versn
				
				
				bin.Write(att.typeZoom);
				
				bin.Write(2);				// header size
				
				bin.Write(0);
				
				bin.Write(0);

				
				bin.Write(15);
				
				bin.Write(0);					// versn
				
				
				bin.Write(att.drawZoom);
				
				bin.Write(16);            // type header size
				
				bin.Write(0);

				bin.Write(0);		// write all the remaining "other" values
				bin.Write(0);

				
				bin.Write(pwiSize);		// length of pwi info
				if (pwiSize > 0)
					bin.Write(pwibuf, 0, pwiSize);

				
				bin.Write(rtfSize);		// length of rtf info
				if (rtfSize > 0)
					bin.Write(rtfbuf, 0, rtfSize);
			}
			catch (Exception)
			{
				MessageBox.Show("Error writing attachment.", "ObveTro");
			}

		}

		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		public static string NameFromPath(string path)
		{
			int k = path.LastIndexOfAny(new char[] { '\\', '/' });
			string name = path;
			if (k >= 0)
				name = name.Substring(k+1);
			
			int m = name.LastIndexOf('.');
			if (m >= 0)
				name = name.Substring(0, m);
			return name;
		}
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		public static string DirFromPath(string path)
		{
			int k = path.LastIndexOfAny(new char[] { '\\', '/' });
			string dir;
			if (k >= 0)
				dir = path.Substring(0, k);
			else
				dir = path;
			
			return dir;
		}
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Replaces invalid characters with periods, trims, uses "Note" when nothing is left, and
		/// prefixes "Note - " when the first character is not a letter. For example, "3: plan"
		/// becomes "3. plan" and then "Note - 3. plan".
		/// </summary>
		public static string MakeValidFilename(string name)
		{
			string fileName = name;

			int k;
			// Each pass replaces the first invalid character left. The period is not in
			// invalidChars, so the loop always ends.
			for (k = fileName.IndexOfAny(invalidChars); k >= 0; k = fileName.IndexOfAny(invalidChars))
			{
				fileName = fileName.Remove(k, 1);
				fileName = fileName.Insert(k, ".");
			}
			fileName = fileName.Trim();
			if (fileName.Length == 0)
				fileName = "Note";

			char ch = fileName[0];
			if (!char.IsLetter(ch))
				fileName = ("Note - " + fileName);

			return fileName;
		}
		
		
		
		
		private const string extn = ".cn";
		
		
		
		
		
		
		public static string PathFromName(string name, string dir)
		{
			string fileName = MakeValidFilename(name);
			
			// A missing directory falls back to the user's Personal folder.
			if (!Directory.Exists(dir))
				dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

			string path = dir + "\\" + fileName + extn;
			if (!File.Exists(path))
				return path;
			
			// Tries name(1) through name(9999) with the same extension and returns the first path
			// that does not exist.
			for (int k = 1; k < 10000; ++k)
			{
				path = dir + "\\" + fileName + "(" + k.ToString() + ")" + extn;
				if (!File.Exists(path))
					return path;
			}
			
			return null;			// over 10000 files of more than 10000 names
			
		}

		
		
		
		
		
		
		
		/// <summary>
		/// Does not create the folder; returns null when it is missing or when the lookup throws.
		/// </summary>
		public static string AppDataPath
		{
			get
			{
				try
				{
					string dir = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
						+ "\\QuaraTra\\ObveTro";

					if (Directory.Exists(dir) == false)		// does directory exist
					{
						return null;
					}
					return dir;
				}
				catch
				{
					return null;
				}
			}
		}

		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Returns null for a null or empty buffer. The result of ParsePWI is not checked, so
		/// whatever output was written before parsing stopped is returned.
		/// </summary>
		public byte[] GenerateRTF(byte[] pwiBuffer)
		{
			if (pwiBuffer == null)
				return null;
			if (pwiBuffer.Length == 0)
				return null;
			

			byte[] rtfbuf;
            using (MemoryStream pwiStream = new MemoryStream(pwiBuffer))
            using (MemoryStream rtfStream = new MemoryStream())
            using (BinaryReader pwiInput = new BinaryReader(pwiStream))
            using (BinaryWriter rtfOutput = new BinaryWriter(rtfStream))
            {
                ParsePWI(pwiInput, rtfOutput);

                rtfbuf = rtfStream.ToArray();
                rtfOutput.Close();
                pwiInput.Close();
                rtfStream.Close();
                pwiStream.Close();
            }

			return rtfbuf;
		}
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// If the first five bytes are not the tag, the input is copied unchanged and the method
		/// returns true. Otherwise it writes a fixed RTF header (font table, colour table, default
		/// font and size), skips header areas and the style and section tables by fixed offsets,
		/// and handles count2 sections. Text sections go through ParsePWIText and drawing sections
		/// are skipped. Returns false on an unexpected section or any exception, possibly after
		/// writing part of the output.
		/// </summary>
		public static bool ParsePWI(BinaryReader input, BinaryWriter output)
		{
			try
			{
				
				byte[] tag = input.ReadBytes(5);
				if (AsciiToString(tag) != "{\\pwi")
				{
					
					output.Write(tag);		// just copy through to output
					int remaining = (int)(input.BaseStream.Length - input.BaseStream.Position);
					if (remaining > 0)
					{
						byte[] rest = input.ReadBytes(remaining);
						output.Write(rest);
					}

					return true;
				}

				


				string rtfhead = "{\\rtf1\\ansi " +
					"\\deff0{\\fonttbl" +
					"{\\f0\\fnil\\fcharset0\\fprq0 Tahoma;}{\\f1\\froman\\fcharset" +
					"2\\fprq2 Symbol;}\r\n" +
					"{\\f2\\fswiss\\fcharset204\\fprq2  ;}}\r\n{\\colortbl;\\red0\\green0\\blue0;\\red128\\green128" +
					"\\blue128;\\red192\\green192\\blue192;\\red255\\green255\\blue255;\\red255\\green0\\blue" +
					"0;\\red0\\green255\\blue0;\\red0\\green0\\blue255;\\red0\\green255\\blue255;\\red255" +
					"\\green0\\blue255;\\red255\\green255\\blue0;\\red128\\green0\r\n\\blue0;\\red0\\green128" +
					"\\blue0;\\red0\\green0\\blue128;\\red0\\green128\\blue128;\\red128\\green0\\blue128;" +
					"\\red128\\green1\\blue0;}";
				byte[] rtfbytes = StringToAscii(rtfhead);
				output.Write(rtfbytes);
				
				
				rtfbytes = StringToAscii("\r\n\\f0 \\fs16 \\f0 ");
				output.Write(rtfbytes);
				
				input.BaseStream.Seek(19, SeekOrigin.Current);		// skip to style count (of 80 bytes each)
				uint count = (uint)input.ReadInt16();
				input.BaseStream.Position += 10;						// 6x "other" + ints + 11x "other"
				input.BaseStream.Position += count * 80;			// skip style array
				input.BaseStream.Position += 186; // 32 exclude" + 64 exclude" + 6 + 80 + (3 x 4) + 6 + ((3 x 4 x 10))
													// 32 exclude" + 64 exclude" + 90 + 12 + 120
				uint count2 = (uint)input.ReadInt16();			// read size of section array
				input.BaseStream.Position += 2;						// skip 2 x 1 bytes
				
				
				input.ReadInt16();
				input.BaseStream.Position += 6;
				input.ReadInt16();
				input.BaseStream.Position += 6;
				
				input.BaseStream.Position += count2 * 8;			// skip 8 bytes per section
				
				input.BaseStream.Position += 2;
				
				input.ReadInt16();
				
				uint i;
				for (i = 0; i < count2; ++i)
				{
					uint size;
					
					uint section = (uint)input.ReadInt16();
					// Records where the section data starts so the text length can be rounded
					// afterwards.
					size = (uint)input.BaseStream.Position;
					switch (section)
					{
					case 0x41:	//n 'A':
						ParsePWIText(input, output);
						
						
						// Pads to a 4-byte boundary measured from after the section id: 10 bytes
						// read skips 2, and 8 bytes read skips 4, a whole word even when already
						// aligned.
						size = 4 - (((uint)(input.BaseStream.Position - size)) & 3);
						input.BaseStream.Position += size;
						section = (uint)input.ReadInt16();
						if (section != 0x42)
							return false;		// something's gone very wrong

						size = (uint)input.BaseStream.Position;
						input.BaseStream.Position += 14;
						break;

					case 0x43:	//n 'C':
						ParsePWIDrawing(input, output);
						break;

					default:
						// Unknown section ids do not count toward count2. i is unsigned, so at 0
						// it wraps to its maximum and the loop's ++i brings it back to 0. Reading
						// goes on until enough sections are found or the stream ends, which throws
						// and returns false.
						--i;
						break;
					}
				}
				output.Write(StringToAscii("}"));
				return true;
			}
			catch {}

			return false;
		}

		/// <summary>
		/// Lengths that differ give false; otherwise the bytes are compared one by one.
		/// </summary>
		private bool AreBytesEqual(byte[] b1, byte[] b2)
		{
			if (b1.Length != b2.Length)
				return false;
			if (b1.Length == 0)
				return true;

			for (int i = 0; i < b1.Length; ++i)
			{
				if (b1[i] != b2[i])
					return false;
			}
			return true;
		}
		
		/// <summary>
		/// Skips a fixed header, reads the text length, skips 20 more bytes and handles bytes up to
		/// that length. Bytes below 0x80 are copied. Known command bytes consume a fixed number of
		/// operand bytes and mostly write nothing; other command bytes are dropped with no operand.
		/// Always returns 1.
		/// </summary>
		private static int ParsePWIText(BinaryReader input, BinaryWriter output)
		{
			input.BaseStream.Position += 4;						// skip tag1, tag 2
			input.ReadInt16();
			uint ustrsize = (uint)input.ReadInt16();
			
			input.BaseStream.Position += 20;						
			long endpos = input.BaseStream.Position + ustrsize;

			
			while (input.BaseStream.Position < endpos)
			{
				int size;
				byte c = input.ReadByte();
				if ((c & 0x80) == 0)
				{
					
					output.Write(c);		// pass unknown chars
				}
				else
				{
					switch (c)
					{
					case 229:		// Paragraph left alignment command
						input.ReadBytes(2);
						break;

					case 230:		// Paragraph right alignment command
						input.ReadBytes(2);;
						break;

					case 231:		// Paragraph center alignment command
						input.ReadBytes(2);
						break;

					case 232:		// list item command
						size = input.ReadByte();
						input.ReadByte();
						break;

					case 233:		// list command
						size = input.ReadByte();
						break;

					case 234:		// Start character styles command
						size = input.ReadByte();
						break;

					case 235:	// Start paragraph styles command
						size = input.ReadByte();
						break;

					case 236:	// paragraph spacing command
						size = input.ReadByte();
						break;

					case 239:	// email address command
						input.ReadBytes(3);
						break;

					case 193:	// Country code command
						// The byte goes through an ASCII round trip, so values above 127 are
						// written as '?'.
						byte[] temp = new byte[1];
						temp[0] = input.ReadByte();
						string str = AsciiToString(temp);
						byte[] asciiBytes = StringToAscii(str);
						output.Write(asciiBytes);
						break;

					case 194:	// Font change command
						input.ReadBytes(2);
						break;

					case 196:	// Start of Accented character code
						size = input.ReadByte();
						switch (size)
						{
						case 0:
							break;
						case 26:
							break;

						case 4:
							output.Write('\t');
							break;

						case 25:
							input.ReadBytes(2);
							break;

						case 27:
							input.ReadBytes(6);
							break;
						}
						break;

					case 197:	// Font color change command
						input.ReadBytes(2);
						break;

					case 195:		// US or UK code
					case 237:		// bullet command
					case 238:		// indent
					case 240:		// Start of an extended character
						// ReadChar decodes with the reader's encoding and may use more than one
						// byte; Write(char) encodes with the writer's encoding.
						output.Write(input.ReadChar());
						break;

					case 241:		// global style command
						input.ReadBytes(7);
						break;
					}
				}
			}
			return 1;
		}
		
		
		
		
		
		
		/// <summary>
		/// Skips 12 bytes, reads an Int16 data length and skips that many bytes. Drawings produce
		/// no output.
		/// </summary>
		public static int ParsePWIDrawing(BinaryReader input, BinaryWriter output)
		{
			input.BaseStream.Position += 12;		// skip tags, type, exclude rect
			uint strsize = (uint)input.ReadInt16();

			input.BaseStream.Position += strsize;
			
			return 0;
		}

		
		
		
		
		
		/// <summary>
		/// Characters outside ASCII become '?'.
		/// </summary>
		public static byte[] StringToAscii(string str)
		{
			System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();

			return ascii.GetBytes(str);
		}

		
		
		
		
		
		/// <summary>
		/// Trailing NULs are removed, so zero-padded bytes compare equal to the shorter text.
		/// </summary>
		public static string AsciiToString(byte[] b)
		{
			System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
			string str = ascii.GetString(b);
			str = str.TrimEnd(new char[]{ '\0' });      // string end
			return str;
		}

		
		
		
		
		
		
		
		
		
		
		
		
		
		
		public static void UpdateUsage(string path, bool create, bool access, bool update)
		{
			
			FileInfo info = new FileInfo(path);
			UpdateUsage(info, create, access, update);
		}

		
		
		
		
		
		
		
		
		
		/// <summary>
		/// Each flag sets that timestamp to local time now. A null or missing file is ignored, and
		/// Refresh reloads the cached attributes.
		/// </summary>
		public static void UpdateUsage(FileInfo info, bool create, bool access, bool update)
		{
			if (info == null)
				return;
			if (!info.Exists)
				return;

			if (create)
				info.CreationTime = DateTime.Now;
			
			if (access)
				info.LastAccessTime = DateTime.Now;
			
			if (update)
				info.LastWriteTime= DateTime.Now;

			info.Refresh();
		}
		
		
		
		
		
		
		
		
		
		
		/// <summary>
		/// The filter is a wildcard pattern. Any failure, such as a missing directory or denied
		/// access, returns null rather than an empty array.
		/// </summary>
		public static FileInfo[] GetFiles(string directory, string filter)
		{
			try
			{
				DirectoryInfo dir = new DirectoryInfo(directory);
				return dir.GetFiles(filter);
			}
			catch
			{
				return null;
			}
		}
		
	}
}
