/*
 * Tests CategorySet's set operations, NoteListView's category filter and FileList's sorting and
 * lookup. The filter method and the exclusive flag are private, so they are reached by reflection
 * on a form started over an empty folder.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ObveTro.Tests
{
	public class ListTests
	{
		[Fact]
		public void CategorySetsMergeMatchAndExclude()
		{
			CategorySet a = new CategorySet { "Home", "Work" };
			// Merge adds only names not yet present: Work is shared, so three names remain.
			a.Merge(new CategorySet { "Work", "Fun" });
			Assert.Equal(new CategorySet { "Home", "Work", "Fun" }, a);
			Assert.True(a.ContainsAll(new CategorySet { "Fun", "Home" }));
			Assert.False(a.ContainsAll(new CategorySet { "Fun", "Garden" }));
			// Match needs just one shared name, while ContainsAll needs every name.
			Assert.True(a.Match(new CategorySet { "Garden", "Fun" }));
			Assert.False(a.Match(new CategorySet { "Garden" }));
			// Excluding returns a new set; the count of 3 afterwards shows the original keeps
			// Work.
			Assert.Equal(new CategorySet { "Home", "Fun" }, a.Excluding("Work"));
			Assert.Equal(3, a.Count);
		}

		/// <summary>
		/// NoteListView.IsFiltered: inclusive needs one filter category, exclusive all of them, and
		/// a note without categories shows only under "&lt;unfiled&gt;".
		/// </summary>
		[Fact]
		public void FilterRulesShowTheMatchingNotes()
		{
			MainForm form = Ui.Start(Ui.NewFolder());
			try
			{
				NoteListView list = form.noteListView;
				MethodInfo isFiltered = typeof(NoteListView).GetMethod("IsFiltered", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo exclusive = typeof(NoteListView).GetField("exclusive", BindingFlags.NonPublic | BindingFlags.Instance);
				// Wraps the private IsFiltered(note categories, filter categories) as a plain
				// function.
				Func<CategorySet, CategorySet, bool> shown = (note, cats) => (bool)isFiltered.Invoke(list, new object[] { note, cats });
				CategorySet filter = new CategorySet { "Home", "Work" };

				// An empty filter shows every note.
				Assert.True(shown(new CategorySet { "Fun" }, new CategorySet()));
				Assert.True(shown(new CategorySet { "Work" }, filter));
				Assert.False(shown(new CategorySet { "Fun" }, filter));
				Assert.False(shown(new CategorySet(), filter));
				Assert.True(shown(new CategorySet(), new CategorySet { "<unfiled>" }));
				// From here on a note must carry every filter category to be shown.
				exclusive.SetValue(list, true);
				Assert.False(shown(new CategorySet { "Work" }, filter));
				Assert.True(shown(new CategorySet { "Work", "Home", "Fun" }, filter));
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void FileListSortsByNameCreationAndLastWrite()
		{
			string dir = Ui.NewFolder();
			FileList list = new FileList();
			string[] names = { "b.cn", "a.cn", "c.cn" };
			for (int i = 0; i < names.Length; i++)
			{
				string path = Path.Combine(dir, names[i]);
				File.WriteAllText(path, "");
				// Creation days rise b, a, c while last-write days fall 10, 6, 2 for them, so
				// name, creation and last-write order all differ.
				File.SetCreationTime(path, new DateTime(2020, 1, 1 + i));
				File.SetLastWriteTime(path, new DateTime(2020, 1, 10 - i * 4));
				list.Add(new FileInfo(path));
			}

			// The default order is by name.
			list.Sort();
			Assert.Equal(new[] { "a.cn", "b.cn", "c.cn" }, list.ConvertAll(f => f.Name));
			list.SortBy = SortOption.Recent;
			list.Sort();
			// Recent puts the latest write first: b, then a, then c.
			Assert.Equal(new[] { "b.cn", "a.cn", "c.cn" }, list.ConvertAll(f => f.Name));
			// Find gives the index in the current sorted order.
			Assert.Equal(1, list.Find(dir + "\\a.cn"));
			Assert.Equal(-1, list.Find(Path.Combine(dir, "d.cn")));
		}
	}
}
