/*
 * Event data carrying one read-only item index, set at construction.
 */
using System;
using System.Windows.Forms;

namespace ObveTro {
	public class OutlineEventArgs : EventArgs {
		private int itemIndex;
		
		public OutlineEventArgs(int itemIndex) {
			this.itemIndex = itemIndex;
		}

		public int ItemIndex {
			get {
				return itemIndex;
			}
		}
	}
}
