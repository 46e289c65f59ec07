// Stand-in for the missing part of the OpenNETCF desktop communication library
// (OpenNETCF.Desktop.Communication) and for the Windows Mobile device reached through
// ActiveSync, working on a device folder: the device's registry is the text file registry.txt
// in the device folder, one value a line as  key path|value name|string value , e.g.
// HKEY_CURRENT_USER\Software\QuaraTra\ObveTro\Preferences|Directory|\My Documents\ObveTro
using System;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// A key of the device's registry. Key and value names are compared ignoring case, as in
	/// Windows.
	/// </summary>
	public class CERegistryKey
	{
		uint m_hive;
		string m_name;

		/// <summary>
		/// The two flags are not used by the stand-in, nor is the hive beyond passing it on to
		/// subkeys; the name alone (such as \HKEY_CURRENT_USER) says where the key is.
		/// </summary>
		internal CERegistryKey(uint hive, string name, bool isRoot, bool writable)
		{
			m_hive = hive;
			m_name = name.Trim('\\');
		}

		/// <summary>
		/// The lines of registry.txt, each split into key path, value name and value.
		/// </summary>
		static string[][] ReadRegistry()
		{
			string[] lines = File.ReadAllLines(Path.Combine(RAPI.DeviceFolder, "registry.txt"));
			string[][] entries = new string[lines.Length][];
			for(int j = 0; j < lines.Length; j++)
			{
				entries[j] = lines[j].Split(new char[] { '|' }, 3);
			}
			return entries;
		}

		/// <summary>
		/// Opens the named subkey, or returns null when the device registry has no value in it
		/// or below it.
		/// </summary>
		public CERegistryKey OpenSubKey(string name)
		{
			string path = m_name + "\\" + name.Trim('\\');
			foreach(string[] entry in ReadRegistry())
			{
				if(entry.Length == 3 && (string.Compare(entry[0], path, true) == 0 ||
					entry[0].StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
				{
					return new CERegistryKey(m_hive, path, false, false);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the named value of this key as a string, or defaultValue when there is none.
		/// </summary>
		public object GetValue(string name, object defaultValue)
		{
			foreach(string[] entry in ReadRegistry())
			{
				if(entry.Length == 3 && string.Compare(entry[0], m_name, true) == 0 &&
					string.Compare(entry[1], name, true) == 0)
				{
					return entry[2];
				}
			}
			return defaultValue;
		}
	}
}
