/*
 * Stores typed preference values in the current user's registry under one fixed key path, with
 * each section name appended as a subkey. Readers return the caller's default when the key or
 * value is missing. Colors and bools are stored as integers, times as en-US text, fonts as a
 * subkey of named values, and category lists as a Count plus numbered entries. It also computes
 * the trial period and registration state from the Registration section.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
namespace ObveTro
{
	class RegistryManager
	{
		public const Int32 RegCode= 84629;
		private static string path = "HKEY_CURRENT_USER\\Software\\QuaraTra\\ObveTro\\";
		public const string Prefs = "Preferences";

		public static string ReadString(string section, string name, string def)
		{
			string fullpath = path + section;
			// Registry.GetValue returns null when the key is missing and the default when only the
			// value is missing, so both cases give def.
			object value = Registry.GetValue(fullpath, name, def);
			if (value == null)
				return def;
			return (string)value;
		}
		public static Int32 ReadInt(string section, string name, Int32 def)
		{
			string fullpath = path + section;
			Object val = Registry.GetValue(fullpath, name, def);
			if (val == null)
				return def;
			Int32 intval = (Int32)val;
			return intval;
		}
		public static Color ReadColor(string section, string name, Color def)
		{
			string fullpath = path + section;
			Object val = Registry.GetValue(fullpath, name, def.ToArgb());
			if (val == null)
				return def;
			return Color.FromArgb((Int32)val);
		}
		public static CategorySet ReadCategories(string section, CategorySet def)
		{
			// A missing Count reads as -1 and yields def, or an empty set when def is null.
			Int32 iCount = ReadInt(section, "Count", -1);
			if (iCount < 0 && def != null)
				return def;
			CategorySet cats = new CategorySet();
			if (iCount >= 0)
			{
				cats.Capacity = iCount;
				// Entries are numbered from 1, so a Count of 2 reads cat[1] and cat[2]; a missing
				// entry is added as null.
				for (int index = 0; index < iCount; index++)
				{
					//"cat[123]"
					cats.Add(ReadString(section  , string.Format("cat[{0:D}]", index + 1), null));
				}
			}
			return cats;
		}
		public static void WriteString(string section, string name, string value)
		{
			string fullpath = path + section;
			Registry.SetValue(fullpath, name, value);
		}
		public static void WriteCategories(string section, CategorySet cats)
		{
			int iCount = cats.Count;
			// Entries beyond a smaller new Count stay in the registry but are not read back, since
			// ReadCategories stops at Count.
			WriteInt(section, "Count", iCount);
			if (iCount > 0)
			{
				
				for (int index = 0; index < iCount; index++)
				{
					WriteString(section, string.Format("cat[{0:D}]", index + 1), cats[index]);
				}
			}
		}
		public static void WriteInt(string section, string name, Int32 value)
		{
			string fullpath = path + section;
			Registry.SetValue(fullpath, name, value);
		}
		public static void WriteColor(string section, string name, Color value)
		{
			string fullpath = path + section;
			Registry.SetValue(fullpath, name, value.ToArgb());
		}
		public static float ReadFloat(string section, string name, float def)
		{
			string fullpath = path + section;
			// Registry.SetValue stores a float as its string form, so a stored value is parsed
			// from text; only the returned default is an actual float.
			Object val = Registry.GetValue(fullpath, name, def);
			if (val == null)
				return def;
			if (val.GetType() == typeof(float))
				return (float)val;
			return float.Parse(val.ToString());
		}
		public static bool ReadBool(string section, string name, bool def)
		{
			string fullpath = path + section;
			Object val = Registry.GetValue(fullpath, name, def ? 1 : 0);
			if (val == null)
				return def;
			return (Int32)val != 0;
		}
		public static void WriteBool(string section, string name, bool value)
		{
			string fullpath = path + section;
			Registry.SetValue(fullpath, name, value ? 1 : 0);
		}
		public static void WriteFloat(string section, string name, float value)
		{
			string fullpath = path + section;
			Registry.SetValue(fullpath, name, value);
		}
		public static void WriteFont(string section, string name, Font value)
		{
			string fullpath = section + "\\" + name;
			WriteString(fullpath, "Family", value.FontFamily.Name);
			WriteBool(fullpath, "Strikeout", value.Strikeout);
			WriteBool(fullpath, "Underline", value.Underline);
			WriteInt(fullpath, "Style", (Int32) value.Style);
			WriteFloat(fullpath, "Size", value.Size);
		}
		public static Font ReadFont(string section, string name, Font def)
		{
			// Only Family, Size and Style are read back; Style already carries the strikeout and
			// underline bits.
			string fullpath = section + "\\" + name;
			Font font = def;
			string fontname = ReadString(fullpath, "Family", null);
			if (string.IsNullOrEmpty(fontname))
				return def;
			float size = ReadFloat(fullpath, "Size", 10.0f);
			FontStyle style = (FontStyle) ReadInt(fullpath, "Style", (Int32) FontStyle.Regular);
			// A family that is no longer installed falls back to def.
			try
			{
				font = new Font(new FontFamily(fontname), size, style);
			}
			catch (ArgumentException)
			{
				font = def;
			}

			return font;
		}
		public static DateTime ReadTime(string section, string valueName, DateTime def)
		{
			DateTime timeStamp = def;
			try
			{
				string str = ReadString(section, valueName, null);
				if (str != null)
				{
					// A fixed culture lets the text written by WriteTime parse the same way
					// whatever the user's locale; any failure gives def.
					System.IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
					timeStamp = DateTime.Parse(str, culture);
				}
			}
			catch { timeStamp = def; }
			return timeStamp;
		}
		public static void WriteTime(string section, string valueName, DateTime timeValue)
		{
			try
			{
				System.IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
				string timeString= timeValue.ToString(culture);
				WriteString(section, valueName, timeString);
			}
			catch { }
		}
		public static bool IsExpired()
		{
			if (IsRegistered())
				return false;
			return DaysLeft() < 0;
		}
		public static long DaysLeft()
		{
			DateTime defaultVal = DateTime.Now;
			DateTime start = RegistryManager.ReadTime("Registration", "TrialStart", defaultVal);
			// ReadTime returns the exact default only when no start time was stored or it could
			// not be parsed, so the trial starts now with 30 days.
			if (start == defaultVal)
			{
				RegistryManager.WriteTime("Registration", "TrialStart", defaultVal);
				return 30;
			}
			TimeSpan span = DateTime.Now - start;
			// This counts whole elapsed days, truncated. A start 3.5 days ago gives 3 and 27 days
			// left; after 31 full days the result is -1 and IsExpired reports true.
			long days = span.Ticks / TimeSpan.TicksPerDay;
			return 30 - days;
		}
		public static bool IsRegistered()
		{
			Int32 value = RegistryManager.ReadInt("Registration", "Code", 0);
			return Register.CheckCode(value);
		}
	}
}
