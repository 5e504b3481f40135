using System;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies a directory system to be validated.
	/// </summary>
    public class LibraryInspector
	{
		#region FIELD

		private string rootPath;
		private string libPath;

		#endregion

		#region CONSTRUCTOR

		/// <summary>
		/// Creates a directory system under a path.
		/// </summary>
		/// <param name="path">A full path</param>
		public LibraryInspector (string path)
		{
			// Null and empty paths are rejected here, before any path resolution; a
			// whitespace-only path passes this check.
			ThrowForNullOrEmpty (path);
			this.rootPath = System.IO.Path.GetFullPath (path);
			VerifyDirectoryExists (this.rootPath);
			// The library folder is always the lib subfolder of the resolved root. Both folders
			// must already exist, or ArgumentException is thrown carrying the missing path.
			this.libPath = System.IO.Path.Combine (this.rootPath, "lib");
			VerifyDirectoryExists (this.libPath);
		}

		#endregion

		#region METHOD

		/// <summary>
		/// Eliminates corruption in the library folder under the root path.
		/// </summary>
		public void InspectLibraryCorruption ()
		{
			LibraryManager.PerformShakedown (this.libPath);
		}

		#endregion

		#region PRIVATE METHOD

		private static void ThrowForNullOrEmpty (string s)
		{
			if (s == null)
				throw new ArgumentNullException ();
			if (s == String.Empty)
				throw new ArgumentException ();
		}

		private static void VerifyDirectoryExists (string path)
		{
			if (!System.IO.Directory.Exists (path))
				throw new ArgumentException (path);
		}

		#endregion
	}
}
