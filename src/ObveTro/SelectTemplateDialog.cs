namespace ObveTro {
   using System;
   using System.Drawing;
   using System.Windows.Forms;
   using System.IO;

   /// <summary>
   /// Dialog to select a template note.
   /// </summary>
   public class SelectTemplateDialog : Dialog {
      /// <summary>
      /// List of template files.
      /// </summary>
      private ListBox listbox;

      /// <summary>
      /// List of templates
      /// </summary>
      private FileList templates;

      /// <summary>
      /// Currently selected template (read).
      /// </summary>
      public FileInfo SelectedTemplate;

      /// <summary>
      /// Default constructor.
      /// </summary>
      /// <param name="list">List of templates.</param>
      public SelectTemplateDialog(FileList list) {
         listbox = new ListBox();
         // The listbox fills the panel less a Filler margin on each side; its bounds are set in
         // DoLayout.
         panel.Controls.Add(listbox);

         panel.Resize += new EventHandler(panel_Resize);
         listbox.SelectedIndexChanged += new EventHandler(listbox_SelectedIndexChanged);

         this.Caption = "Select Template";

         templates = list;
         RefreshTemplateList();
      }

      /// <summary>
      /// Update the currently selected template.
      /// </summary>
      /// <param name="sender">Ignored.</param>
      /// <param name="e">Ignored.</param>
      private void listbox_SelectedIndexChanged(object sender, EventArgs e) {
         // Listbox rows were added in the same order as templates, so the row index is also the
         // template index.
         SelectedTemplate = templates[listbox.SelectedIndex];
      }

      /// <summary>
      /// Handle a resize of the panel; nothing to do.
      /// </summary>
      /// <param name="sender">Ignored.</param>
      /// <param name="e">Ignored.</param>
      private void panel_Resize(object sender, EventArgs e) {
      }

      /// <summary>
      /// Layout the various subcomponents.
      /// </summary>
      protected override void DoLayout() {
         base.DoLayout();
         listbox.Bounds = new Rectangle(Filler, Filler, panel.Width - 2 * Filler, panel.Height - 2 * Filler);
      }
      
      /// <summary>
      /// Refresh the template list.
      /// </summary>
      private void RefreshTemplateList() {
         listbox.Items.Clear();

         // With no templates the list stays empty and SelectedTemplate is null, so callers must
         // check it before use.
         if (templates.Count == 0) {
            SelectedTemplate = null;
            return;
         }

         foreach (FileInfo file in templates)
            listbox.Items.Add(Path.GetFileNameWithoutExtension(file.FullName));

         // Set the field before the selection because assigning SelectedIndex raises
         // SelectedIndexChanged, which reads templates by that index; the first entry is the
         // default pick.
         SelectedTemplate = templates[0];
         listbox.SelectedIndex = 0;
      }
   }
}
