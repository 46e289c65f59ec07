/*
 * Pairs an item index with a rectangle; instances sort by index alone, ignoring the rectangle.
 */
using System;
using System.Drawing;

namespace ObveTro {
	struct ItemData : IComparable<ItemData> {
		public RectangleF rect;
		public int itemIndex;
		
		// implement IComparable interface
		public int CompareTo(ItemData d) {
			return itemIndex.CompareTo(d.itemIndex);
		}
		
		public ItemData(int i) {
			itemIndex = i;
			rect = new RectangleF();
		}
	}
}
