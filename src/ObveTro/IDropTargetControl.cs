namespace ObveTro {
	/// <summary>
	/// The window a FileDropTarget reports to while files are dragged from the shell over it.
	/// </summary>
	public interface IDropTargetControl {
		/// <summary>
		/// A drag that carries files has entered; filename is the first dropped item's name.
		/// </summary>
		void DragEnter(string filename);

		void DragOver();

		void DragLeave();

		/// <summary>
		/// The files have been dropped and handed over through the FileDropTarget's events.
		/// </summary>
		void DragDrop();

		/// <summary>
		/// Brings the window forward after a drop.
		/// </summary>
		void Activate();
	}
}
