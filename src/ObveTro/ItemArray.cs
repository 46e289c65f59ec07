using System;
using System.Collections.Generic;
using System.IO;

namespace ObveTro
{
	/// <summary>
	/// The items of an outline in display order. An item's children are the deeper items that
	/// directly follow it.
	/// </summary>
	public class ItemArray : List<Item>, ICloneable
	{
		public ItemArray() { }

		public ItemArray(IEnumerable<Item> items) : base(items) { }

		/// <summary>
		/// Shallow copy: the list is new, the items are shared.
		/// </summary>
		public object Clone()
		{
			return new ItemArray(this);
		}

		public void Serialize(BinaryWriter bin)
		{
			bin.Write(Count);
			foreach (Item item in this)
				item.Serialize(bin);
		}

		public void Deserialize(BinaryReader bin)
		{
			Clear();
			int count = bin.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				Item item = new Item();
				item.Deserialize(bin);
				Add(item);
			}
		}

		/// <summary>
		/// Index of the first item at or after start whose text holds str, case ignored; -1 if none.
		/// </summary>
		public int Find(string str, int start)
		{
			for (int i = Math.Max(start, 0); i < Count; i++)
			{
				if (this[i].Text != null && this[i].Text.IndexOf(str, StringComparison.OrdinalIgnoreCase) >= 0)
					return i;
			}
			return -1;
		}

		public bool IsParent(int index)
		{
			return index + 1 < Count && this[index + 1].Level > this[index].Level;
		}

		/// <summary>
		/// Index of the last item of the subtree under index, or index itself when it has no children.
		/// </summary>
		public int LastChild(int index)
		{
			int last = index;
			while (last + 1 < Count && this[last + 1].Level > this[index].Level)
				last++;
			return last;
		}

		/// <summary>
		/// Nearest earlier item with a lower level; the root is 0.
		/// </summary>
		public int GetParent(int index)
		{
			for (int i = index - 1; i > 0; i--)
			{
				if (this[i].Level < this[index].Level)
					return i;
			}
			return 0;
		}

		/// <summary>
		/// True when child lies in the subtree under parent.
		/// </summary>
		public bool IsChildOf(int child, int parent)
		{
			return child > parent && child <= LastChild(parent);
		}
	}
}
