// Stand-in for the missing part of the OpenNETCF desktop communication library
// (OpenNETCF.Desktop.Communication) and for the Windows Mobile device reached through
// ActiveSync, working on a device folder: the list of device files that RAPI.EnumFiles returns.
using System;
using System.Collections;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// A collection of <see cref="FileInformation" />, filled by <see cref="RAPI.EnumFiles" />.
	/// </summary>
	public class FileList : CollectionBase
	{
		internal FileList() { }

		internal void Add(FileInformation fi)
		{
			List.Add(fi);
		}
	}

	/// <summary>
	/// One device file: its name without the folder, and its times in UTC.
	/// </summary>
	public class FileInformation
	{
		string m_fileName;
		DateTime m_createTime;
		DateTime m_accessTime;
		DateTime m_writeTime;

		internal FileInformation(string fileName, DateTime createTime, DateTime accessTime, DateTime writeTime)
		{
			m_fileName = fileName;
			m_createTime = createTime;
			m_accessTime = accessTime;
			m_writeTime = writeTime;
		}

		public string FileName
		{
			get{ return m_fileName; }
		}

		public DateTime CreateTimeUtc
		{
			get{ return m_createTime; }
		}

		public DateTime LastAccessTimeUtc
		{
			get{ return m_accessTime; }
		}

		public DateTime LastWriteTimeUtc
		{
			get{ return m_writeTime; }
		}
	}
}
