// Stand-in for the missing part of the OpenNETCF desktop communication library
// (OpenNETCF.Desktop.Communication) and for the Windows Mobile device reached through
// ActiveSync, working on a device folder: the folder named by the environment variable
// OBVETRO_DEVICE. A device path such as \My Documents\ObveTro\a.cn is the file
// My Documents/ObveTro/a.cn below it.
using System;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// The connection to the device, and the device's files. Only what ObveTro's SyncManager
	/// calls is here.
	/// </summary>
	public class RAPI
	{
		bool m_connected;

		/// <summary>
		/// Raised inside <see cref="Connect" /> once the device is connected.
		/// </summary>
		public event ActiveHandler RAPIConnected;

		/// <summary>
		/// Raised when the device goes away while connected. A folder does not go away on its own
		/// and <see cref="Disconnect" /> only ends the session, so the stand-in never raises it.
		/// </summary>
		public event DisconnectHandler RAPIDisconnected;

		/// <summary>
		/// The device folder, from the environment variable OBVETRO_DEVICE (null when unset).
		/// </summary>
		internal static string DeviceFolder
		{
			get{ return Environment.GetEnvironmentVariable("OBVETRO_DEVICE"); }
		}

		/// <summary>
		/// Maps a device path to the file below the device folder. Backslashes become path
		/// separators and the leading backslash is the device root. Device paths are absolute, so
		/// one without it (an empty one too) names no file: the result is null.
		/// </summary>
		internal static string LocalPath(string devicePath)
		{
			if(!devicePath.StartsWith("\\"))
			{
				return null;
			}
			string relative = devicePath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
			return Path.Combine(DeviceFolder, relative);
		}

		/// <summary>
		/// Connects when the device folder exists, raising <see cref="RAPIConnected" /> before it
		/// returns; otherwise <see cref="Connected" /> stays false. Neither argument matters here.
		/// </summary>
		public void Connect(bool WaitForInit, int TimeoutSeconds)
		{
			string folder = DeviceFolder;
			m_connected = (folder != null) && Directory.Exists(folder);
			if(m_connected && (RAPIConnected != null))
			{
				RAPIConnected();
			}
		}

		/// <summary>
		/// True from a successful <see cref="Connect" /> until <see cref="Disconnect" />.
		/// </summary>
		public bool Connected
		{
			get{ return m_connected; }
		}

		/// <summary>
		/// Ends the session. The device stays, so no event is raised.
		/// </summary>
		public void Disconnect()
		{
			m_connected = false;
		}

		public void Dispose()
		{
			Disconnect();
		}

		/// <summary>
		/// True for an existing file or folder on the device.
		/// </summary>
		public bool DeviceFileExists(string RemoteFileName)
		{
			string path = LocalPath(RemoteFileName);
			return File.Exists(path) || Directory.Exists(path);
		}

		/// <summary>
		/// Lists the files matching a pattern such as \My Documents\ObveTro\*.cn. Each
		/// <see cref="FileInformation.FileName" /> is the name without its folder.
		/// </summary>
		public FileList EnumFiles(string FileName)
		{
			int k = FileName.LastIndexOf('\\');
			string folder = LocalPath(FileName.Substring(0, k + 1));
			string pattern = FileName.Substring(k + 1);
			FileList list = new FileList();
			foreach(string path in Directory.GetFiles(folder, pattern))
			{
				list.Add(new FileInformation(Path.GetFileName(path), File.GetCreationTimeUtc(path),
					File.GetLastAccessTimeUtc(path), File.GetLastWriteTimeUtc(path)));
			}
			return list;
		}

		public void CopyFileToDevice(string LocalFileName, string RemoteFileName, bool Overwrite)
		{
			File.Copy(LocalFileName, LocalPath(RemoteFileName), Overwrite);
		}

		public void CopyFileFromDevice(string LocalFileName, string RemoteFileName, bool Overwrite)
		{
			File.Copy(LocalPath(RemoteFileName), LocalFileName, Overwrite);
		}

		public void SetDeviceFileTimesUtc(string FileName, DateTime CreationTime, DateTime LastAccessTime, DateTime LastWriteTime)
		{
			string path = LocalPath(FileName);
			File.SetCreationTimeUtc(path, CreationTime);
			File.SetLastAccessTimeUtc(path, LastAccessTime);
			File.SetLastWriteTimeUtc(path, LastWriteTime);
		}

		public void DeleteDeviceFile(string FileName)
		{
			File.Delete(LocalPath(FileName));
		}

		/// <summary>
		/// The device cannot run programs: the launch is recorded as one line, the program's
		/// device path and its arguments, appended to launches.log in the device folder.
		/// </summary>
		public bool CreateProcess(string FileName, string CommandLine)
		{
			File.AppendAllText(Path.Combine(DeviceFolder, "launches.log"), FileName + " " + CommandLine + Environment.NewLine);
			return true;
		}
	}
}
