using System;
using System.Collections.Generic;
using System.IO;

namespace ObveTro
{
	/// <summary>
	/// The note files of the list, in the order SortBy names.
	/// </summary>
	public class FileList : List<FileInfo>
	{
		public SortOption SortBy = SortOption.AZ;

		/// <summary>
		/// AZ sorts by name, Newest by creation time and Recent by last write, newest first.
		/// </summary>
		public new void Sort()
		{
			switch (SortBy)
			{
				case SortOption.Newest:
					Sort((a, b) => b.CreationTime.CompareTo(a.CreationTime));
					break;
				case SortOption.Recent:
					Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
					break;
				default:
					Sort((a, b) => a.Name.CompareTo(b.Name));
					break;
			}
		}

		/// <summary>
		/// Index of the file with this path, whatever its separators; -1 if it is not listed.
		/// </summary>
		public int Find(string path)
		{
			if (path == null)
				return -1;
			string wanted = path.Replace('\\', '/');
			return FindIndex(f => string.Equals(f.FullName.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
		}
	}
}
