using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ObveTro.Tests
{
	/// <summary>
	/// File > Sync on the device stand-in: a copy of stubs/device named by OBVETRO_DEVICE.
	/// </summary>
	public class SyncTests
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		static readonly DateTime Old = new DateTime(2021, 3, 4, 10, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// A copy of the blank device (stubs/device in the checkout) that the program now sees.
		/// </summary>
		static string NewDevice()
		{
			string bin = Path.GetDirectoryName(typeof(SyncTests).Assembly.Location);
			string device = Ui.NewFolder();
			Copy(Path.Combine(bin, "../../../stubs/device"), device);
			Environment.SetEnvironmentVariable("OBVETRO_DEVICE", device);
			return device;
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
				File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
			foreach (string d in Directory.GetDirectories(from))
				Copy(d, Path.Combine(to, Path.GetFileName(d)));
		}

		static string DeviceNotes(string device)
		{
			return Path.Combine(device, "My Documents", "ObveTro");
		}

		static void Note(string dir, string name, string text, DateTime written)
		{
			ItemArray items = new ItemArray();
			items.Add(new Item { Level = 0, Text = name });
			items.Add(new Item { Level = 1, Text = text });
			string path = Path.Combine(dir, name + ".cn");
			Assert.True(new FileManager().SaveFile(path, items, new NoteView(null)));
			File.SetLastWriteTimeUtc(path, written);
		}

		static string Text(string dir, string name)
		{
			return new FileManager().LoadFile(Path.Combine(dir, name + ".cn"))[1].Text;
		}

		/// <summary>
		/// File > Sync, then lets its timer, message boxes and SyncProgress run until done() holds
		/// (at most 30 s).
		/// </summary>
		static void Sync(MainForm form, Func<bool> done)
		{
			form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().First(m => m.Text == "S&ync").PerformClick();
			Stopwatch watch = Stopwatch.StartNew();
			while (!done() && watch.ElapsedMilliseconds < 30000)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}

		/// <summary>
		/// The device is unplugged (the stand-in's device never goes away by itself): the number of
		/// message boxes that follow, each closed.
		/// </summary>
		static int Unplug(MainForm form)
		{
			object manager = typeof(NoteListView).GetField("syncManager", Private).GetValue(form.noteListView);
			object rapi = manager.GetType().GetField("rapi", Private).GetValue(manager);
			int shown = 0;
			Timer closer = new Timer { Interval = 50 };
			closer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
				{
					shown++;
					f.DialogResult = DialogResult.OK;
				}
			};
			closer.Start();
			try
			{
				((Delegate)rapi.GetType().GetField("RAPIDisconnected", Private).GetValue(rapi)).DynamicInvoke();
			}
			finally
			{
				closer.Dispose();
			}
			return shown;
		}

		static Func<bool> HistoryChanged()
		{
			string before = RegistryManager.ReadString("Sync", "List", null);
			return () => RegistryManager.ReadString("Sync", "List", null) != before;
		}

		/// <summary>
		/// Without a history the first sync merges: a PC-only note goes to the device, a device-only
		/// note comes to the PC with its date, a note written more than 20 s later on the device
		/// replaces the PC's and one 10 s apart stays; the history goes to both sides.
		/// </summary>
		[Fact]
		public void FirstSyncMergesBothWays()
		{
			string saved = Environment.GetEnvironmentVariable("OBVETRO_DEVICE");
			string notes = Ui.NewFolder(), device = NewDevice(), onDevice = DeviceNotes(device);
			Note(notes, "PcOnly", "Bread", Old);
			Note(onDevice, "DevOnly", "Milk", Old);
			Note(notes, "Changed", "old", Old);
			Note(onDevice, "Changed", "new", Old.AddSeconds(30));
			Note(notes, "Same", "pc", Old);
			Note(onDevice, "Same", "device", Old.AddSeconds(10));
			RegistryManager.WriteString("Sync", "List", "");
			MainForm form = Ui.Start(notes);
			try
			{
				int said = Ui.Said.Count;
				Ui.Answer(Ui.Ok);
				Sync(form, HistoryChanged());
				Assert.Contains("2 notes will be copied from device to PC.\nOne note will be copied from PC to device.", Ui.Said[said]);

				Assert.Equal("Bread", Text(onDevice, "PcOnly"));
				Assert.Equal("Milk", Text(notes, "DevOnly"));
				Assert.Equal(Old, File.GetLastWriteTimeUtc(Path.Combine(notes, "DevOnly.cn")));
				Assert.Equal("new", Text(notes, "Changed"));
				Assert.Equal("pc", Text(notes, "Same"));
				Assert.Equal("device", Text(onDevice, "Same"));
				string history = FileManager.NameFromPath(RegistryManager.ReadString("Sync", "List", null)) + ".lst";
				Assert.StartsWith("cnsync-", history);
				string[] names = File.ReadAllLines(Path.Combine(notes, history));
				Assert.Equal(new[] { "Changed", "DevOnly", "PcOnly", "Same" }, names.OrderBy(n => n));
				Assert.Equal(names, File.ReadAllLines(Path.Combine(onDevice, history)));
				string log = File.ReadAllText(Path.Combine(notes, "cnsync.log"));
				Assert.Contains("Merging", log);
				Assert.Contains("PcOnly - copied to device", log);
				Assert.Contains("DevOnly - copied from device", log);
				Assert.Equal(@"\Program Files\ObveTro\ObveTroStart.exe [EndSync]", File.ReadAllText(Path.Combine(device, "launches.log")).Trim());
				Assert.Contains("DevOnly", Ui.Listed(form));
			}
			finally
			{
				form.Dispose();
				Environment.SetEnvironmentVariable("OBVETRO_DEVICE", saved);
			}
		}

		/// <summary>
		/// With the last history on both sides, a note in it that is gone from one side is deleted
		/// on the other, and the old history is replaced by the new one.
		/// </summary>
		[Fact]
		public void SyncWithHistoryDeletesOnBothSides()
		{
			string saved = Environment.GetEnvironmentVariable("OBVETRO_DEVICE");
			string notes = Ui.NewFolder(), device = NewDevice(), onDevice = DeviceNotes(device);
			Note(notes, "Kept", "a", Old);
			Note(onDevice, "Kept", "a", Old);
			Note(notes, "GoneOnDevice", "b", Old);
			Note(onDevice, "GoneOnPc", "c", Old);
			string[] last = { "Kept", "GoneOnDevice", "GoneOnPc" };
			string lastList = Path.Combine(notes, "cnsync-2021-03-04-10-00-00.lst");
			File.WriteAllLines(lastList, last);
			File.WriteAllLines(Path.Combine(onDevice, "cnsync-2021-03-04-10-00-00.lst"), last);
			RegistryManager.WriteString("Sync", "List", lastList);
			MainForm form = Ui.Start(notes);
			try
			{
				// Cancelled at the question, then the device is unplugged: nothing to report, and the
				// history stays as it was.
				int said = Ui.Said.Count;
				Ui.Answer(Ui.Cancel);
				Sync(form, () => Ui.Said.Count > said);
				Assert.Equal(0, Unplug(form));
				Assert.Equal(lastList, RegistryManager.ReadString("Sync", "List", null));
				Assert.True(File.Exists(lastList) && File.Exists(Path.Combine(onDevice, "cnsync-2021-03-04-10-00-00.lst")));

				said = Ui.Said.Count;
				Ui.Answer(Ui.Ok);
				Sync(form, HistoryChanged());
				Assert.Contains("One note will be deleted from device.\nOne note will be deleted from PC.", Ui.Said[said]);

				Assert.False(File.Exists(Path.Combine(notes, "GoneOnDevice.cn")));
				Assert.False(File.Exists(Path.Combine(onDevice, "GoneOnPc.cn")));
				Assert.True(File.Exists(Path.Combine(notes, "Kept.cn")) && File.Exists(Path.Combine(onDevice, "Kept.cn")));
				string history = FileManager.NameFromPath(RegistryManager.ReadString("Sync", "List", null)) + ".lst";
				Assert.Equal(new[] { "Kept" }, File.ReadAllLines(Path.Combine(notes, history)));
				Assert.Equal(new[] { "Kept" }, File.ReadAllLines(Path.Combine(onDevice, history)));
				Assert.Equal(new[] { history }, Directory.GetFiles(notes, "*.lst").Select(Path.GetFileName));
				Assert.Equal(new[] { history }, Directory.GetFiles(onDevice, "*.lst").Select(Path.GetFileName));
				string log = File.ReadAllText(Path.Combine(notes, "cnsync.log"));
				Assert.Contains("GoneOnDevice - deleted from PC", log);
				Assert.Contains("GoneOnPc  - deleted from Device", log);
				Assert.True(File.Exists(Path.Combine(device, "launches.log")));
				Assert.Equal(new[] { "Kept" }, Ui.Listed(form));
			}
			finally
			{
				form.Dispose();
				Environment.SetEnvironmentVariable("OBVETRO_DEVICE", saved);
			}
		}

		/// <summary>
		/// A device without the notes folder in its registry gets one message and nothing else; with
		/// no device, Sync gives up after its retries with "No device detected".
		/// </summary>
		[Fact]
		public void SyncStopsWithOneMessageWithoutTheDeviceOrItsNotesFolder()
		{
			string saved = Environment.GetEnvironmentVariable("OBVETRO_DEVICE");
			string device = NewDevice();
			string registry = Path.Combine(device, "registry.txt");
			File.WriteAllLines(registry, File.ReadAllLines(registry).Select(l => l.Contains(@"\Preferences|") ? l.Substring(0, l.LastIndexOf('|') + 1) : l));
			MainForm form = Ui.Start(Ui.NewFolder());
			try
			{
				int said = Ui.Said.Count;
				// The second answer would close a second box; with none, it answers the next one.
				Ui.Answer(Ui.Ok, Ui.Ok);
				Sync(form, () => Ui.Said.Count > said);
				Assert.Equal(1, Ui.Said.Count - said);
				Assert.Contains("Unable to determine location of ObveTro directory", Ui.Said[said]);
				Assert.Equal(0, Unplug(form));

				Environment.SetEnvironmentVariable("OBVETRO_DEVICE", Path.Combine(device, "missing"));
				Sync(form, () => Ui.Said.Count > said + 1);
				Assert.Equal("ObveTro: No device detected. Please connect your Windows Mobile device to this computer", Ui.Said[said + 1]);
			}
			finally
			{
				form.Dispose();
				Environment.SetEnvironmentVariable("OBVETRO_DEVICE", saved);
			}
		}
	}
}
