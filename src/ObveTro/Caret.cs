using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObveTro
{
	/// <summary>
	/// Caret.
	/// </summary>
	internal class Caret : IDisposable
	{
		#region Unmanaged

		[DllImport("user32")]
		public extern static int CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);
		
		[DllImport("user32")]
		public extern static int ShowCaret(IntPtr hWnd);
		
		[DllImport("user32")]
		public extern static int HideCaret(IntPtr hWnd);

		[DllImport("user32")]
		public extern static int DestroyCaret();
		
		[DllImport("user32")]
		public extern static int GetCaretPos(ref Point lpPoint);

		[DllImport("user32")]
		public extern static int SetCaretPos(int x, int y);

		#endregion

		#region Properties

		private Control Parent;
		private bool isDisposed = false;

		/// <summary>
		/// Client coordinates of the caret's owner window.
		/// </summary>
		public Point Position
		{
			get
			{
				Point point = new Point(0,0);
				// Get caret position.
				GetCaretPos(ref point);
				return point;
			}
			set
			{
				// Set caret position.
				SetCaretPos(value.X, value.Y);
			}
		}
		
		private int height;
		
		public int Height
		{
			get
			{
				return height;
			}
			// DestroyCaret takes no window and removes this thread's caret; the new one reuses the
			// stored width. If CreateCaret returns 0, height keeps its old value.
			set
			{
				// Check is height changed.
				if (height != value)
				{
					// Destroy caret.
					DestroyCaret();
					
					// Create new caret.
					if (CreateCaret(Parent.Handle, IntPtr.Zero, width, value) != 0)
					{
						height = value;
					}
				}
			}
		}
		
		private int width;
		
		#endregion
		
		#region Constructor & Destructor
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parent">Parent.</param>
		public Caret(Control parent, int width, int height)
		{
			// Reading parent.Handle creates the window handle if needed. A new caret starts hidden
			// until Show.
			Parent = parent;
			
			this.height = height;
			
			this.width = width;
			
			// Create caret.
			CreateCaret(parent.Handle, System.IntPtr.Zero, width, height);
		}
		
		// Destructor.
		~Caret()
		{
			// Dispose.
			Dispose(false);
		}
		
		/// <summary>
		/// IDisposable interface.
		/// </summary>
		public void Dispose()
		{
			// Dispose.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Calls in Dispose();
		/// </summary>
		/// <param name="disposing">true if manualy. false if from Destructor.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Check was disposed.
			if (!isDisposed)
			{
				// Check is manualy called.
				if (disposing)
				{
					// Destroy caret.
					DestroyCaret();
				}
			}
			// Set on both paths; only explicit Dispose destroys the caret, because the finalizer
			// runs on another thread.
			isDisposed = true;
		}
		
		#endregion
		
		#region Functions
		
		/// <summary>
		/// Show caret.
		/// </summary>
		/// <returns>Is successfully.</returns>
		public bool Show()
		{
			return (0 != ShowCaret(Parent.Handle));
		}
		
		/// <summary>
		/// Hide caret.
		/// </summary>
		/// <returns>Is successfully.</returns>
		public bool Hide()
		{
			// Hides accumulate; each needs a matching Show before the caret appears again.
			return (0 != HideCaret(Parent.Handle));
		}
		
		#endregion
	}
}
