using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
namespace ObveTro
{


	/// <summary>
	/// Counts pages by letting the preview controller render every page to an in-memory image, so
	/// no output reaches a printer.
	/// </summary>
	class PageCountPrintController: PreviewPrintController
	{
            int pageCount = 0;

            /// <summary>
            /// The counter is reset per print job, so the same controller never carries a count
            /// over from an earlier run.
            /// </summary>
            public override void OnStartPrint(
		            PrintDocument document,
		            PrintEventArgs e)
	            {
		            // Raise the OnStartPrint method in the base class.
		            base.OnStartPrint(document, e);

                    // Initialize the page counter
		            pageCount = 0;
	            }

            /// <summary>
            /// Called once per page, so the counter ends equal to the page count; the base call
            /// still supplies the Graphics the PrintPage handler draws on.
            /// </summary>
            public override Graphics OnStartPage(PrintDocument document,
                          PrintPageEventArgs e)
            {
                // Increment the page count
                pageCount++;

                return base.OnStartPage(document, e);
            }

            public int PageCount
            {
                get
                {
                    return pageCount;
                }
            }

            /// <summary>
            /// Runs a full print pass, with all PrintPage handlers, just to count pages, then puts
            /// back the caller's controller.
            /// </summary>
            public static int GetPageCount(PrintDocument document)
            {
                if (document == null)
                {
                    throw new ArgumentNullException("PrintDocument must be set.");
                }

                // Save the current print controller to make sure that output is suppressed.
                PrintController savedController = document.PrintController;

                PageCountPrintController pcpc = new PageCountPrintController();

                // Specify the controller that will count pages as it prints the document.
                document.PrintController = pcpc;

                // Calling the Print method does not send actual output to the printer because
                // the PageCountPrintController object overrides the behavior of the 
                // StandardPrintController object that would otherwise generate print output
                document.Print();

                // Restore the print controller to its original value.
                document.PrintController = savedController;

                return (pcpc.PageCount);
            }

	}
}
