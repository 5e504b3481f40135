using System;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the state of a directory.
	/// </summary>
    [Serializable]
	public enum DirectoryState : int
	{
		/// <summary>
		/// Specifies that a directory is in sound condition.
		/// </summary>
		Running = 0,
		/// <summary>
		/// Specifies that a directory is in unloading procedure.
		/// </summary>
		Disposing = 1,
		/// <summary>
		/// Specifies that the resources used for a directory are released.
		/// </summary>
		Disposed = 2
	}
}
