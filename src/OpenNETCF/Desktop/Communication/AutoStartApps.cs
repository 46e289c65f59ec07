using System;
using System.Collections;
using Microsoft.Win32;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// A strongly typed collection of apps/CAB files that will autostart after the DCCM connects to a Windows CE device.
	/// </summary>
	/// <remarks>
	/// Objects of this type cannot be constructed by using the constructor. This class is retrieved from calling the 
	/// <see cref="DeviceConnectionManager.AutoStartApps"/> method.
	/// </remarks> 
	public class AutoStartApps : CollectionBase
	{
		string m_key;

		/// <summary>
		/// Loads the data of every value under the key into the list, in the order GetValueNames
		/// returns them. Any failure leaves the list empty or only partly filled, because the
		/// exception is swallowed.
		/// </summary>
		internal AutoStartApps(string RegKey)
		{
			m_key = RegKey;
			string[] valueNames = null;
			RegistryKey key = null;
			// Check to see if the registry key for the AutoStart location exists.  If it does, open it, get all of
			// the data associated with each value name, and add that to the strongly typed collection.
			// Nothing will break if the registry key does not exist - we just won't load any data into the collection.
			try
			{
				key = Registry.LocalMachine.OpenSubKey(m_key);
				// Only this array's length is used; it bounds the loop over the names from
				// GetValueNames. A value whose data is not a string makes the cast throw, which
				// ends loading there.
				valueNames = new string[key.ValueCount];
				string [] valueValues = key.GetValueNames();
				for( int j = 0; j < valueNames.Length; j++)
				{
					List.Add((string)key.GetValue(valueValues[j]));
				}
				key.Close();
			}
			catch(Exception)
			{
				if(key != null) key.Close();
			}
		}

        /// <summary>
        /// Adds the specified app/CAB file to the <see cref="AutoStartApps" /> collection.
        /// </summary>
        /// <param name="AppPath">
        /// Path to the app that will be automatically started after the desktop CF app (e.g. ConCon) connects to the Windows CE device itself.
        /// </param>
		public void Add(string AppPath)
		{
			// The key must already exist, because it is opened for writing and not created here.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_key, true);
			// Each path gets a new GUID as its value name, so adding the same path twice stores
			// two registry values.
			key.SetValue(Guid.NewGuid().ToString(), AppPath);
			key.Close();
			List.Add(AppPath);
		}

        /// <summary>
        /// Removes the specified file from the <see cref="AutoStartApps" /> collection.
        /// </summary>
        /// <param name="AppPath">
        /// Path to the app/CAB file that will be automatically started after the desktop CF app (e.g. ConCon) connects to the Windows CE device itself.
        /// </param>
		public void Remove(string AppPath)
		{
			string[] valueNames;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_key, true);
			valueNames = key.GetValueNames();
			// Matching is case-insensitive and stops at the first hit, so with duplicates each
			// call deletes a single registry value.
			for( int j = 0; j < valueNames.Length; j++)
			{
				if(string.Compare((string)key.GetValue(valueNames[j]), AppPath, true) == 0)
				{
					// The list holds the path as it was stored, in its own letter case.
					AppPath = (string)key.GetValue(valueNames[j]);
					key.DeleteValue(valueNames[j], false);
					break;
				}
			}
			key.Close();
			List.Remove(AppPath);
		}

        /// <summary>
        /// Clears the <see cref="AutoStartApps" /> collection of all apps that will be automatically started when the desktop CF apps connects to the Windows CE device.
        /// </summary>
		public void Clear()
		{
			string[] valueNames;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_key, true);
			valueNames = key.GetValueNames();
			for(int j=0; j<valueNames.Length; j++)
			{
				// Passing false makes DeleteValue skip a name that is already gone instead of
				// throwing.
				key.DeleteValue(valueNames[j], false);
			}
			key.Close();

			List.Clear();
		}

        /// <summary>
        /// Removes the specified file at the specified index from the collection of apps that run after the desktop CF app connects to the Windows CE device.
        /// </summary>
        /// <param name="Index">The 0-based index of the file to remove from the collection.</param>
		public void RemoveAt(int Index)
		{
			// The path is read before anything is removed, because registry values are matched by
			// their data, not by position.
			string strValue = (string)List[Index];
			string[] valueNames;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_key, true);
			valueNames = key.GetValueNames();
			for(int j = 0; j<valueNames.Length; j++)
			{
				if(string.Compare((string)key.GetValue(valueNames[j]), strValue, true) == 0)
				{
					key.DeleteValue(valueNames[j], false);
					break;
				}
			}
			key.Close();

			List.RemoveAt(Index);
		}

        /// <summary>
        /// Gets the specific file from the <see cref="AutoStartApps" /> collection at the specified zero-based index.
        /// </summary>
        /// <param name="index">The 0-based index of the file to retrieve.</param>
        /// <returns>A <see cref="System.String" /> containing the path to the file.</returns>
		public string this[int index]
		{
			// Read-only, so changes go through Add and Remove, which update the registry and the
			// list together.
			get{ return (string)List[index]; } 
		}
	}
}
