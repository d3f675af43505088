/*
 * Event data carrying the server choice that should regain focus.
 */
namespace DalriDor.Dialogs
{
	using System;

	public class FocusRestoreEventArgs : EventArgs
    {

		public PlexServerChoiceItem FocusedItem { get; set; }
	}
}
