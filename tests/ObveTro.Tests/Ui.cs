using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveTro.Tests
{
	/// <summary>
	/// Starts the program's window on a notes folder of its own, and answers the modal dialogs and
	/// message boxes that the code under test shows, from a timer, in the order given.
	/// </summary>
	static class Ui
	{
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "obvetro-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Saves a note of a title and its items, each a level below the title plus one for each
		/// leading tab.
		/// </summary>
		public static string Note(string dir, string name, params string[] lines)
		{
			ItemArray items = new ItemArray();
			items.Add(new Item { Level = 0, Text = name });
			foreach (string line in lines)
				items.Add(new Item { Level = 1 + line.Length - line.TrimStart('\t').Length, Text = line.Trim() });
			string path = Path.Combine(dir, name + ".cn");
			Assert.True(new FileManager().SaveFile(path, items, new NoteView(null)));
			return path;
		}

		public static string[] Listed(MainForm form)
		{
			return form.noteListView.listView.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
		}

		/// <summary>
		/// Clicks a menu item of the form as a user does: its menu opens first (which enables or
		/// disables the items), then the item is chosen.
		/// </summary>
		public static void Menu(Form form, params string[] path)
		{
			Menu menu = form.Menu;
			MenuItem item = null;
			foreach (string text in path)
			{
				if (item != null)
					typeof(MenuItem).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(item, new object[] { EventArgs.Empty });
				item = menu.MenuItems.Cast<MenuItem>().First(m => m.Text.Replace("&", "") == text);
				menu = item;
			}
			Assert.True(item.Enabled, string.Join(" > ", path));
			item.PerformClick();
			Application.DoEvents();
		}

		public static MainForm Start(string notes, params string[] args)
		{
			RegistryManager.WriteString("Preferences", "Directory", notes);
			MainForm form = new MainForm(args);
			form.Show();
			Application.DoEvents();
			return form;
		}

		/// <summary>
		/// Sends keys to the focused window as a user's keyboard would (xdotool on the X display),
		/// e.g. Keys("type", "Milk") or Keys("key", "shift+Tab"), and lets the window handle them.
		/// </summary>
		public static void Keys(params string[] args)
		{
			Application.DoEvents();
			using (Process p = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args.Select(a => "\"" + a + "\"")))
				{ UseShellExecute = false }))
			{
				while (!p.WaitForExit(20))
					Application.DoEvents();
			}
			for (int i = 0; i < 10; i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Each answer acts on the next modal form shown (a dialog or a message box) and closes it.
		/// The texts of the message boxes answered are collected in Said.
		/// </summary>
		public static List<string> Said = new List<string>();

		public static void Answer(params Action<Form>[] answers)
		{
			Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
			Form last = null;
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
				if (top == null || top == last)
					return;
				last = top;
				FieldInfo message = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				Said.Add(top.Text + ": " + (message != null ? message.GetValue(top) : string.Join(" ", All(top).OfType<Label>().Select(l => l.Text))));
				queue.Dequeue()(top);
				if (queue.Count == 0)
					timer.Dispose();
			};
			timer.Start();
		}

		public static Action<Form> Ok = f => Button(f, "OK");
		public static Action<Form> Cancel = f => f.DialogResult = DialogResult.Cancel;

		/// <summary>
		/// Types into the dialog's text boxes in order, then presses OK.
		/// </summary>
		public static Action<Form> Type(params string[] texts)
		{
			return f =>
			{
				TextBox[] boxes = All(f).OfType<TextBox>().OrderBy(b => b.TabIndex).ToArray();
				for (int i = 0; i < texts.Length; i++)
					boxes[i].Text = texts[i];
				Ok(f);
			};
		}

		public static void Button(Form f, string text)
		{
			Button b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);
			if (b != null)
				b.PerformClick();
			else
				f.DialogResult = DialogResult.OK;
		}

		public static IEnumerable<Control> All(Control c)
		{
			foreach (Control child in c.Controls)
			{
				yield return child;
				foreach (Control grand in All(child))
					yield return grand;
			}
		}
	}
}
