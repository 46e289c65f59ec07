/*
 * Adapts the filter dialog for assigning categories: its exclusive/inclusive choice is hidden and
 * the list shows the master categories.
 */
using System;
using System.Windows.Forms;

namespace ObveTro {
	class CategoriesDialog : FilterDialog {
		public CategoriesDialog() {
			Caption = "Assign Categories";
			radioExclusive.Hide();
			radioInclusive.Hide();
		}

		public override void ListMasterCategories() {
			listCtrl.Items.Clear();
			if(masterCats.Count == 0) {
				// An empty list is replaced by the defaults, which are not sorted here.
				masterCats = DefaultCategories;
			} else {
				masterCats.Sort();
			}

			ListViewItem item;
			foreach(string cat in masterCats) {
				item = new ListViewItem();
				item.Text = cat;
				listCtrl.Items.Add(item);
			}
		}
	}
}
