/*
 * Prints a long note and an attachment through the program's own print paths and checks the PDF
 * that the printer queue writes. Printed lists the existing PDFs, runs the print action, then
 * polls for a new PDF whose size has stopped changing and which contains a unique mark. It parses
 * pdftotext's bounding-box XML into pages of lines with their left edges and heights. Pdfs waits
 * for the queue to empty before listing, so each snapshot sees finished jobs. Ui.Answer is queued
 * before each action that opens a dialog, because its answers act on modal forms as they appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObveTro.Tests
{
	/// <summary>
	/// Prints for real to the default printer, the cups-pdf queue that .ci/run sets up, and reads
	/// the PDF it writes back with pdftotext.
	/// </summary>
	public class PrintTests
	{
		/// <summary>
		/// Height is yMax minus yMin, and Text is the line's words joined by single spaces.
		/// </summary>
		class Line { public float X, Height; public string Text; }
		class Page { public float Width, Height; public List<Line> Lines; }

		/// <summary>
		/// All output is read before waiting for exit, so a child that fills its output pipe cannot
		/// stall.
		/// </summary>
		static string Run(string file, string args)
		{
			using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		/// <summary>
		/// Invariant culture makes "12.5" parse with a decimal point on any locale.
		/// </summary>
		static float Number(Group g)
		{
			return float.Parse(g.Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Runs print and returns the pages of the PDF the printer wrote, each line with its left
		/// edge and height. cups-pdf writes into ~/PDF of the user's own home (test.sh changes HOME),
		/// where other test runs may print too: this job's PDF is the new one that holds mark.
		/// </summary>
		static List<Page> Printed(string mark, Action print)
		{
			string[] before = Pdfs();
			Dictionary<string, long> sizes = new Dictionary<string, long>();
			print();
			// 600 passes of 100 ms, plus the waits inside Pdfs, give the printer at least a
			// minute.
			for (int i = 0; i < 600; i++)
			{
				Thread.Sleep(100);
				foreach (string pdf in Pdfs().Except(before))
				{
					// A PDF is read once its size holds still.
					long size = File.Exists(pdf) ? new FileInfo(pdf).Length : -1, last;
					bool still = sizes.TryGetValue(pdf, out last) && last == size;
					sizes[pdf] = size;
					// A PDF not yet read gives "", which cannot contain the non-empty mark.
					string xml = still ? Run("pdftotext", "-bbox-layout \"" + pdf + "\" -") : "";
					if (!xml.Contains(mark))
						continue;
					// A page turned a quarter shows its width as its height.
					bool[] turned = Regex.Matches(Run("pdfinfo", "-l 1000 \"" + pdf + "\""), "rot: +(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value == "90" || m.Groups[1].Value == "270").ToArray();
					MatchCollection pages = Regex.Matches(xml, "<page width=\"([\\d.]+)\" height=\"([\\d.]+)\">(.*?)</page>", RegexOptions.Singleline);
					// A mismatch between the page counts from pdfinfo and pdftotext skips the PDF
					// on this pass, so it is tried again later.
					if (pages.Count != turned.Length)
						continue;
					// Deleting the PDF keeps it out of the searches of later prints.
					File.Delete(pdf);
					return pages.Cast<Match>()
						.Select((p, n) => new Page
						{
							Width = Number(p.Groups[turned[n] ? 2 : 1]),
							Height = Number(p.Groups[turned[n] ? 1 : 2]),
							Lines = Regex.Matches(p.Groups[3].Value, "<line xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\" xMax=\"[\\d.]+\" yMax=\"([\\d.]+)\">(.*?)</line>", RegexOptions.Singleline).Cast<Match>()
								.Select(l => new Line
								{
									X = Number(l.Groups[1]),
									Height = Number(l.Groups[3]) - Number(l.Groups[2]),
									Text = string.Join(" ", Regex.Matches(l.Groups[4].Value, ">([^<]*)</word>").Cast<Match>().Select(w => w.Groups[1].Value))
								}).ToList()
						}).ToList();
				}
			}
			throw new Exception("No PDF came from the printer into " + Dir + "; .ci/run sets the printer up");
		}

		/// <summary>
		/// The folder is taken from the passwd entry of the current uid, so a changed HOME does not
		/// move it.
		/// </summary>
		static readonly string Dir = Run("sh", "-c \"getent passwd $(id -u) | cut -d: -f6\"").Trim() + "/PDF";

		/// <summary>
		/// The PDFs the printer has written, once it has no job left.
		/// </summary>
		static string[] Pdfs()
		{
			// lpstat -o prints nothing once no job is queued. After 600 polls the folder is listed
			// anyway.
			for (int i = 0; i < 600 && Run("lpstat", "-o").Trim() != ""; i++)
				Thread.Sleep(100);
			return Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.pdf") : new string[0];
		}

		/// <summary>
		/// |= leaves radios that don't match unchanged, and mnemonic ampersands are stripped before
		/// comparing.
		/// </summary>
		static void Choose(Form f, string radio)
		{
			foreach (RadioButton r in Ui.All(f).OfType<RadioButton>())
				r.Checked |= r.Text.Replace("&", "") == radio;
		}

		static string Import(params string[] lines)
		{
			string path = Path.Combine(Ui.NewFolder(), "import.txt");
			File.WriteAllLines(path, lines);
			return path;
		}

		[Fact]
		public void LongNotePrintsEachItemOnceIndentedOnNumberedPagesInThePageSetup()
		{
			// Item i gets tabs[i % 4] tabs: items 1 to 4 get 2, 3, 2 and 1. Every fifth item
			// starts "X ", and every seventh that is not a fifth starts "O ".
			int[] tabs = { 1, 2, 3, 2 };
			string mark = Guid.NewGuid().ToString("N").Replace('f', 'x');
			string[] note = new[] { "Packing " + mark }.Concat(Enumerable.Range(1, 100).Select(i =>
				new string('\t', tabs[i % 4]) + (i % 5 == 0 ? "X " : i % 7 == 0 ? "O " : "") + "Thing " + i)).ToArray();
			// Levels are read back from the form's outline, so indentation is checked against what
			// the program assigned.
			MainForm form = Ui.Start(Ui.NewFolder(), "[NewFromImport]" + Import(note));
			try
			{
				ItemArray items = form.noteView.Outline.Items;
				Action<List<Page>> check = pages =>
				{
					Line[] lines = pages.SelectMany(p => p.Lines).Where(l => !l.Text.StartsWith("Page ")).ToArray();
					Assert.True(pages.Count > 1);
					Assert.Equal(note.Select(t => t.TrimStart('\t')), lines.Select(l => l.Text));
					// Each page must hold exactly one "Page n" line, with n counting up from 1.
					Assert.Equal(pages.Select((p, n) => "Page " + (n + 1)), pages.Select(p => string.Join("|", p.Lines.Where(l => l.Text.StartsWith("Page ")).Select(l => l.Text))));
					float step = lines[2].X - lines[1].X;
					Assert.True(step > 5);
					for (int i = 1; i < items.Count; i++)
						Assert.InRange(lines[i].X, lines[1].X + (items[i].Level - 1) * step - 0.5, lines[1].X + (items[i].Level - 1) * step + 0.5);
				};

				Ui.Answer(Ui.Ok);
				List<Page> down = Printed(mark, () => form.noteView.PrintNote());
				check(down);
				Assert.True(down.All(p => p.Width < p.Height));
				// The title line must be taller than the first item line.
				Assert.True(down[0].Lines[0].Height > down[0].Lines[1].Height);

				MenuItem setup = form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().First(m => m.Text == "Page Set&up...");
				// The first answer handles the page setup dialog and the second the print dialog.
				Ui.Answer(f =>
				{
					Choose(f, "Landscape");
					((PageSetupDlg)f).NoteFont = new Font("Arial", 14);
					Ui.Ok(f);
				}, Ui.Ok);
				List<Page> across = Printed(mark, () => { setup.PerformClick(); form.noteView.PrintNote(); });
				check(across);
				Assert.True(across.All(p => p.Width > p.Height));
				// A 14-point Arial item font must make item lines at least 1.5 times as tall as in
				// the default setup.
				Assert.True(across[0].Lines[1].Height > down[0].Lines[1].Height * 1.5);
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void AttachmentPrintsEveryWordOnceOrTheChosenPages()
		{
			MainForm form = Ui.Start(Ui.NewFolder(), "[NewFromImport]" + Import("Trip", "\tTickets"));
			try
			{
				string mark = Guid.NewGuid().ToString("N").Replace('f', 'x');
				// Every 25th of the 150 lines is a 60-word paragraph that wraps, and the text
				// spans several pages.
				string text = string.Join("\n", Enumerable.Range(1, 150).Select(i => i % 25 == 0
					? "Paragraph " + i + " " + mark + ": " + string.Join(" ", Enumerable.Range(1, 60).Select(w => "word" + w))
					: "Line " + i + " of " + mark));
				form.noteView.Outline.Items[1].Attach = new Attachment { type = AttachmentType.Native, rtfBuffer = Encoding.ASCII.GetBytes(text) };
				// Everything runs inside the answer to the modal attachment dialog. A failure is
				// stored in error and asserted once the dialog has closed.
				List<Page> all = null, second = null, across = null;
				int previewed = 0, again = 0;
				bool ended = false;
				Exception error = null;
				Ui.Answer(f =>
				{
					Func<string, MenuItem> menu = name => (MenuItem)typeof(AttachDlg).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
					try
					{
						// The preview lays its pages out once shown; then it is closed.
						PrintDocument doc = (PrintDocument)typeof(AttachDlg).GetField("printDoc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
						// Pages are counted only until EndPrint sets ended, so each preview's
						// layout is counted once.
						doc.PrintPage += (s, e) => previewed += ended ? 0 : 1;
						doc.EndPrint += (s, e) => ended = true;
						Action<Form> preview = p =>
						{
							// The message loop is pumped for up to 500 × 10 ms while the preview
							// lays out its pages.
							for (int i = 0; i < 500 && !ended; i++)
							{
								Application.DoEvents();
								Thread.Sleep(10);
							}
							// Mono shows an error box over a preview that fails, on each paint: the preview
							// is emptied and closed too.
							PrintPreviewDialog dialog = (PrintPreviewDialog)typeof(AttachDlg).GetField("printPreviewDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
							dialog.Document = null;
							Ui.Cancel(p);
							Ui.Cancel(dialog);
						};
						Ui.Answer(preview, Ui.Ok);
						all = Printed(mark, () => { menu("menuPrintPreview").PerformClick(); menu("menuPrint").PerformClick(); });
						// A preview after the print lays its pages out again and prints nothing.
						string[] printed = Pdfs();
						int before = previewed;
						ended = false;
						Ui.Answer(preview);
						menu("menuPrintPreview").PerformClick();
						again = previewed - before;
						// An unchanged PDF list shows that the second preview printed nothing.
						Assert.Equal(printed, Pdfs());
						Ui.Answer(p =>
						{
							// Page 2 alone, if the dialog's limits allow it; else it would wait on a message box.
							Choose(p, "Pages");
							if (Ui.All(p).OfType<TextBox>().OrderBy(b => b.TabIndex).ElementAt(1).Text != "1")
								Ui.Type("2", "2")(p);
							else
								Ui.Cancel(p);
						});
						// The result is expected to be one page, matching page 2 of the full
						// print.
						second = Printed(mark, menu("menuPrint").PerformClick);
						Ui.Answer(p =>
						{
							Choose(p, "Landscape");
							Ui.Ok(p);
						}, Ui.Ok);
						across = Printed(mark, () => { menu("menuPageSetup").PerformClick(); menu("menuPrint").PerformClick(); });
					}
					catch (Exception e)
					{
						error = e;
					}
					// Closing the dialog returns control to OnAttachment below.
					Ui.Cancel(f);
				});
				// This opens item 1's attachment in the dialog, where the queued answer does all
				// the printing.
				form.noteView.Outline.OnAttachment(1, 0);
				Assert.Null(error);

				// Splitting on spaces and newlines gives the words in the order that the printed
				// lines must reproduce, each once.
				string[] words = text.Split(' ', '\n');
				Assert.True(all.Count > 2 && previewed > 2 && again > 2);
				Assert.Equal(words, all.SelectMany(p => p.Lines).SelectMany(l => l.Text.Split(' ')));
				Assert.Equal(all[1].Lines.Select(l => l.Text), second.Single().Lines.Select(l => l.Text));
				Assert.True(across.Count > 2 && across.All(p => p.Width > p.Height));
				Assert.Equal(words, across.SelectMany(p => p.Lines).SelectMany(l => l.Text.Split(' ')));
			}
			finally
			{
				form.Dispose();
			}
		}
	}
}
