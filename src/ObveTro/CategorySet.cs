using System;
using System.Collections.Generic;
using System.IO;

namespace ObveTro
{
	/// <summary>
	/// A list of category names, stored in a note file as an Int32 count followed by each name.
	/// </summary>
	public class CategorySet : List<string>, ICloneable
	{
		public object Clone()
		{
			CategorySet set = new CategorySet();
			set.AddRange(this);
			return set;
		}

		public void Serialize(BinaryWriter bin)
		{
			bin.Write(Count);
			foreach (string name in this)
				FileManager.WriteString(name, bin);
		}

		public void Deserialize(BinaryReader bin)
		{
			Clear();
			int count = bin.ReadInt32();
			for (int i = 0; i < count; i++)
				Add(FileManager.ReadString(bin));
		}

		/// <summary>
		/// Adds each name of the other set that this one lacks.
		/// </summary>
		public void Merge(CategorySet other)
		{
			foreach (string name in other)
			{
				if (!Contains(name))
					Add(name);
			}
		}

		public bool ContainsAll(CategorySet other)
		{
			return other.TrueForAll(Contains);
		}

		/// <summary>
		/// True when the two sets have a name in common.
		/// </summary>
		public bool Match(CategorySet other)
		{
			return Exists(other.Contains);
		}

		public CategorySet Excluding(string name)
		{
			CategorySet set = (CategorySet)Clone();
			set.RemoveAll(n => n == name);
			return set;
		}
	}
}
