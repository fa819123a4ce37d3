using System;
using System.Windows.Forms;

namespace FarsiLibrary.Win
{
	#region TabStripItemClosingEventArgs

	/// <summary>
	/// Raised before a tab closes; a handler sets Cancel to keep the tab open.
	/// </summary>
	public class TabStripItemClosingEventArgs : EventArgs
	{
		private bool _cancel;
		private FATabStripItem _item;

		/// <summary>
		/// Initializes a new instance of the <see cref="TabStripItemClosingEventArgs"/> class.
		/// </summary>
		/// <param name="item">The item.</param>
		public TabStripItemClosingEventArgs(FATabStripItem item)
		{
			// Closing goes ahead unless some handler sets Cancel.
			_cancel = false;
			_item = item;
		}

		/// <summary>
		/// Gets or sets the item.
		/// </summary>
		/// <value>The item.</value>
		public FATabStripItem Item
		{
			get { return _item; }
			// Item can be replaced by a handler, so the raiser should read it back after the
			// event.
			set { _item=value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether cancel this instance is.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if cancel; otherwise, <c>false</c>.
		/// </value>
		public bool Cancel
		{
			get { return _cancel;}
			set { _cancel = value;}
		}
	}

	#endregion

	#region TabStripItemChangedEventArgs

	/// <summary>
	/// Reports a tab change; item and change type are fixed when the event is raised and are
	/// read-only afterwards.
	/// </summary>
	public class TabStripItemChangedEventArgs : EventArgs
	{
		private FATabStripItemChangeTypes changeType;
		private FATabStripItem itm;

		/// <summary>
		/// Initializes a new instance of the <see cref="TabStripItemChangedEventArgs"/> class.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="type">The type.</param>
		public TabStripItemChangedEventArgs(FATabStripItem item, FATabStripItemChangeTypes type)
		{
			changeType = type;
			itm = item;
		}

		/// <summary>
		/// Gets the type of the change.
		/// </summary>
		/// <value>The type of the change.</value>
		public FATabStripItemChangeTypes ChangeType
		{
			get{return changeType;}
		}

		/// <summary>
		/// Gets the item.
		/// </summary>
		/// <value>The item.</value>
		public FATabStripItem Item
		{
			get{return itm;}
		}
	}

	#endregion
}
