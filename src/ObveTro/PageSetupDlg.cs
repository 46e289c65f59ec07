/*
 * Runs a page-setup dialog whose public properties carry orientation and the header, note and
 * footer fonts in and out, so the caller sets them before showing the form and reads them after.
 * OnLoad copies Orientation into the radios, fills in a default for any null font and previews one
 * font. Each font button opens the shared FontDialog seeded with the current font and, on OK,
 * stores the pick and selects its radio.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro {
  public partial class PageSetupDlg : Form {
    public int Contents { get; set; }
    /// <summary>
    /// 0 means portrait and 1 landscape; OnLoad reads it, so set it before the form loads.
    /// </summary>
    public int Orientation { get; set; }
    public Font HeaderFont { get; set; }
    public Font NoteFont { get; set; }
    public Font FooterFont { get; set; }

    public PageSetupDlg() {
      InitializeComponent();
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);

      landscapeRadio.Checked = Orientation == 1;
      portraitRadio.Checked  = Orientation == 0;

      // Defaults are filled in here so ShowFont and the font dialog always have a font to show.
      if (NoteFont == null) {
        NoteFont = new Font("Arial", 8);
      }

      if (HeaderFont == null) {
        HeaderFont = new Font("Arial", 10, FontStyle.Bold);
      }

      if (FooterFont == null) {
        FooterFont = new Font("Arial", 8, FontStyle.Bold);
      }

      ShowFont();
    }


    /// <summary>
    /// The designer checks noteRadio, so the note font is previewed first.
    /// </summary>
    void ShowFont() {
      if (headerRadio.Checked) {
        fontExample.Font = HeaderFont;
      } else if (noteRadio.Checked) {
        fontExample.Font = NoteFont;
      } else if (footerRadio.Checked) {
        fontExample.Font = FooterFont;
      }
    }

    void headerRadio_CheckedChanged(object sender, EventArgs e) {
      ShowFont();
    }

    void noteRadio_CheckedChanged(object sender, EventArgs e) {
      ShowFont();
    }

    void footerRadio_CheckedChanged(object sender, EventArgs e) {
      ShowFont();
    }

    void headerFontButton_Click(object sender, EventArgs e) {
      fontDialog.Font = HeaderFont;

      if (fontDialog.ShowDialog() == DialogResult.OK) {
        HeaderFont = fontDialog.Font;

        // ShowFont is called again because checking an already checked radio raises no
        // CheckedChanged.
        headerRadio.Checked = true;
        ShowFont();
      }
    }

    void noteFontButton_Click(object sender, EventArgs e) {
      fontDialog.Font = NoteFont;

      if (fontDialog.ShowDialog() == DialogResult.OK) {
        NoteFont = fontDialog.Font;

        noteRadio.Checked = true;
        ShowFont();
      }
    }

    void footerFontButton_Click(object sender, EventArgs e) {
      fontDialog.Font = FooterFont;

      if (fontDialog.ShowDialog() == DialogResult.OK) {
        FooterFont = fontDialog.Font;

        footerRadio.Checked = true;
        ShowFont();
      }
    }

    void portraitRadio_CheckedChanged(object sender, EventArgs e) {
      // Both handlers read portraitRadio, so Orientation comes out the same whichever radio's
      // event fires first.
      Orientation = portraitRadio.Checked ? 0 : 1;
    }

    void landscapeRadio_CheckedChanged(object sender, EventArgs e) {
      Orientation = portraitRadio.Checked ? 0 : 1;
    }
  }
}
