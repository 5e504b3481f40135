using System;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Provides the state of a directory for the <see cref="ModuleDirectory.DirectoryStateEvent" /> event.
	/// </summary>
	public class DirectoryStateEventArgs : EventArgs
	{
		private DirectoryState directoryState;

		public DirectoryStateEventArgs(DirectoryState directoryState)
		{
			this.directoryState = directoryState;
		}

		public DirectoryState DirectoryState
		{
			get { return directoryState; }
		}
	}
}
