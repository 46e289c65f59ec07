namespace ObveTro {
   using System;
   using System.Drawing;
   using System.Windows.Forms;

   /// <summary>
   /// Dialog for selecting a date.
   /// </summary>
   public class DateDialog : Dialog {
      /// <summary>
      /// Date selected by user, exposed through SelectedDate.
      /// </summary>
      private DateTime selectedDate;

      public DateTime SelectedDate {
         get { return selectedDate; }
         set { selectedDate = value; }
      }

      // A container for controls.
      private System.ComponentModel.IContainer components;

      // Date selector.
      private MonthCalendar picker;

      protected override void Dispose(bool disposing) {
         if (disposing && components != null) components.Dispose();
         base.Dispose(disposing);
      }

      /// <summary>
      /// Default constructor.
      /// </summary>
      public DateDialog() {
         this.Caption = "Select Date";
         picker = new MonthCalendar();
         panel.BackColor = Color.White;

         // Defaults to the calendar's today date until the caller or the user changes it.
         selectedDate = picker.TodayDate;
         panel.Controls.Add(picker);

         picker.DateChanged += new DateRangeEventHandler(picker_DateChanged);
         Load += new EventHandler(DateDialog_Load);
      }

      /// <summary>
      /// Set the calendar's internal date to the one saved by
      /// the application.
      /// </summary>
      /// <param name="sender">Ignored.</param>
      /// <param name="e">Ignored.</param>
      private void DateDialog_Load(object sender, EventArgs e) {
         // Applied on Load rather than in the constructor so a SelectedDate set after construction
         // is shown when the dialog opens.
         picker.SelectionStart = selectedDate;
      }

      /// <summary>
      /// Record a date change.
      /// </summary>
      /// <param name="sender">Ignored.</param>
      /// <param name="e">Ignored.</param>
      private void picker_DateChanged(object sender, DateRangeEventArgs e) {
         selectedDate = picker.SelectionStart;
      }

      /// <summary>
      /// Adjust the dialog's layout.
      /// </summary>
      protected override void DoLayout() {
         base.DoLayout();

         // Find the largest number of rows that will fit.
         int rows = 1, cols;
         // Mono's MonthCalendar reports one size whatever the months, so a month that adds no
         // room counts as not fitting.
         Size last = Size.Empty;
         // Grow the calendar one month row at a time until its preferred height exceeds the panel,
         // then step back one; at least one row always remains even if it overflows.
         for (rows = 1; rows < 10; rows++) {
            picker.CalendarDimensions = new Size(1, rows);
            Size size = picker.GetPreferredSize(panel.Size);
            if (size.Height > panel.Height || size.Height == last.Height) {
               // If the loop runs to 10 without overflowing, rows ends at 10, which is one more
               // than was measured.
               if (rows > 1) --rows;
               break;
            }
            last = size;
         }

         // And the columns.
         for (cols = 1; cols < 10; cols++) {
            // Columns are measured with the row count already chosen, so a tall layout is favoured
            // over a wide one.
            picker.CalendarDimensions = new Size(cols, rows);
            Size size = picker.GetPreferredSize(panel.Size);
            if (size.Width > panel.Width || (cols > 1 && size.Width == last.Width)) {
               if (cols > 1) --cols;
               break;
            }
            last = size;
         }

         // And use that to recalibrate the calendar.
         picker.CalendarDimensions = new Size(cols, rows);
         Size calendarSize = picker.GetPreferredSize(panel.Size);
         // Centre the calendar; if it is larger than the panel the offset is negative, e.g. a
         // panel 200 wide and a calendar 240 wide gives x = -20.
         picker.Bounds = new Rectangle(new Point((panel.Width - calendarSize.Width)/2,
            (panel.Height - calendarSize.Height)/2), calendarSize);
      }
   }
}
