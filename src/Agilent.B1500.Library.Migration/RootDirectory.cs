using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using ServiceInterface = Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the root directory of a directory tree.
	/// </summary>
	/// <remarks>
	/// This class is serializable to XML.
	/// </remarks>
	[System.Runtime.InteropServices.Guid ("B9391F1C-307C-4d4b-B8DD-26327A2948FB")]
	public class RootDirectory : ModuleDirectory
	{
        #region FIELD

        private const string profilesetPath = "lib";
		private const string rootFileName = "dir";
		private const string backupFileExtension = "bak";
		private const string tempFileExtension = "tmp";

        private string fileName;
		private FileStream fileStream;
		private bool validated;
		private bool disposed;

		[DllImport ("kernel32.dll", EntryPoint = "FlushFileBuffers", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool FlushFileBuffers (IntPtr hObject);

		[DllImport ("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool CloseHandle (IntPtr hObject);

        #endregion

        #region CONSTRUCTOR

        /// <overloads>
        /// Creates a root directory.
        /// </overloads>
        public RootDirectory ()
            : this (null)
        {
		}

        /// <summary>
        /// Creates a root directory to be specified by its full name.
        /// </summary>
        /// <param name="fullName">A string containing a full directory or file name for this root directory.</param>
        /// <remarks>
		/// <p>In effect, this creates a "dir" file in the full name directory if no "dir" file exists.
		/// A public static directory starting method is <see cref="RootDirectory.StartInstance()" />.</p>
		/// </remarks>
		public RootDirectory (string fullName)
		{
            // The fields are set before setFullName because it checks disposed and keeps a file
            // name that is already set.
            this.fileName = null;
            this.fileStream = null;
            this.validated = false;
            this.disposed = false;

            // A null or empty name leaves the path unset. The default "dir" name is only supplied
            // once the instance is validated.
            this.setFullName (fullName);
			this.Save ();
		}

        #endregion

        #region METHOD of Instance Starting

		/// <summary>
		/// Creates a root directory by reading the default "dir" file if such file exists; otherwise, by creating and saving the default one.
		/// </summary>
		/// <returns>A static root directory.</returns>
		/// <remarks>
		/// <p>The default file's name, <see cref="RootDirectory.rootFileName" />, is "dir".
		/// The default file is located in the parent folder of the application's base directory.
		/// The method implicitly performs <see cref="RootDirectory.Start()" />.</p>
		/// </remarks>
		public static RootDirectory StartInstance ()
		{
			return StartInstance (null);
		}

		/// <summary>
		/// Creates a root directory by reading a "dir" file if such file exists; otherwise, by creating and saving one.
		/// </summary>
		/// <param name="fullName">A string containing a full directory or file name for a root directory.</param>
		/// <returns>A static root directory.</returns>
		/// <remarks>
		/// <p>The method implicitly performs <see cref="RootDirectory.Start()" />.</p>
		/// </remarks>
		public static RootDirectory StartInstance (string fullName)
		{
			RootDirectory rootDirectory = null;

			// A null or empty name falls back to "dir" in the parent folder of the application's
			// base directory.
			if (fullName == null || fullName.Length == 0)
				fullName = getDefaultRootFile ();

			if (File.Exists (fullName)) {
				XmlSerializer serializer = new XmlSerializer (typeof (RootDirectory));
				using (StreamReader fileReader = new StreamReader (fullName)) {
					rootDirectory = (RootDirectory)serializer.Deserialize (fileReader);
				}
				// FullName is [XmlIgnore], so a deserialized instance has no path until it is
				// restored from the file just read.
				rootDirectory.FullName = fullName;
			}
			else
				rootDirectory = new RootDirectory (fullName);

			// Start validates the instance, locks the "dir" file and ensures one binary and one
			// profileset child exist.
			rootDirectory.Start ();
			return rootDirectory;
		}

		private static string getDefaultRootFile ()
		{
			// Appending a separator makes GetDirectoryName return the base directory itself. For a
			// base directory C:\App\bin the result is C:\App\dir.
			string binPath = Path.GetDirectoryName (System.AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar);
			string parentPath = Path.GetDirectoryName (binPath);
			return Path.Combine (parentPath, rootFileName);
		}
		#endregion

        #region PROPERTY

		/// <summary>
		/// Gets or sets the full path name.
		/// </summary>
		/// <value>The full name of the root directory.</value>
		[XmlIgnore]
		public string FullName {
			get { return this.getFullName (); }
			set { this.setFullName (value); }
		}

		private string getFullName ()
		{
			this.verifyInstance ();

			string fullName = null;
			// The "dir" default applies only after validation, so before Start a root without a
			// file name has no FullName.
			if (this.fileName == null && this.isValidInstance ())
					this.fileName = rootFileName;

			// Both folder and file name are required; otherwise the result is null.
			if (this.FullPath != null && this.fileName != null)
					fullName = Path.Combine (this.FullPath, this.fileName);

			return fullName;
		}

		private void setFullName (string fullName)
		{
			this.verifyInstance ();

			if (fullName != null && fullName.Length > 0) {
					FileInfo fileInfo = new FileInfo (fullName);

					this.FullPath = fileInfo.DirectoryName;
					// The file name is taken only once, so later sets change only the folder. A
					// path ending in a separator has an empty Name and leaves the file name null.
					if (this.FullPath != null && this.fileName == null)
							this.fileName = fileInfo.Name == String.Empty ? null : fileInfo.Name;
			}
		}
		#endregion

        #region METHOD

		/// <summary>
		/// Cancels the implicit module entity.
		/// </summary>
		protected override void SetModuleEntity (IModuleEntity moduleEntity)
		{
			this.verifyInstance ();

            // A root directory never has an owning module entity, whatever is passed.
            base.SetModuleEntity (null);
		}

        /// <summary>
        /// Saves its descriptor in a "dir" file and its local directories in each file.
        /// </summary>
		/// <overloads>Saves this directory.</overloads>
		/// <remarks>If a "dir" file exists, it is saved as a backup file.</remarks>
		public override void SaveLocal ()
		{
			this.verifyInstance ();

			// Without a full name nothing is written, not even the child directories.
			string fullName = this.getFullName ();
			if (fullName != null) {
				lock (this.SyncRoot) {
					// Children are saved before this descriptor.
					base.SaveLocal ();
					if (this.IsModified) {
						FileInfo bakFile = new FileInfo (this.createBakFileFullName (fullName));
						FileInfo tmpFile = new FileInfo (this.createTmpFileFullName (fullName));

						// File.Move throws if the target exists, so the previous backup is removed
						// first.
						if (bakFile.Exists)
							bakFile.Delete ();

						// The whole image goes to the temporary file first, so a failed write
						// leaves the current "dir" file untouched.
						this.saveDirectoryImage (this, tmpFile.FullName);
						// The held stream opens "dir" with FileShare.None, so it must be closed
						// before the file can be moved.
						this.releaseFileStream ();
						try {
							if (File.Exists (fullName))
								File.Move (fullName, bakFile.FullName);
							try {
								tmpFile.Refresh ();
								tmpFile.MoveTo (fullName);
							}
							catch {
								bakFile.Refresh ();
								if (bakFile.Exists)
									bakFile.MoveTo (fullName);
								tmpFile.Delete ();
								throw;
							}
						}
						finally {
							// The lock on "dir" is taken again even when the swap failed.
							this.acquireFileStream ();
						}
						// Listeners are notified only after a completed swap.
						this.NotifySave ();
					}
				}
			}
		}

		private string createBakFileFullName (string fullName)
		{
			return Path.ChangeExtension (fullName, backupFileExtension);
		}

		private string createTmpFileFullName (string fullName)
		{
			return Path.ChangeExtension (fullName, tempFileExtension);
		}

		private void saveDirectoryImage (ServiceInterface.IFunctionModule module, string imageFile)
		{
			this.saveObjectImage (this.createObjectImage (module), imageFile);
		}

		private byte[] createObjectImage (ServiceInterface.IFunctionModule module)
		{
			byte[] imageData = null;
			using (MemoryStream memory = new MemoryStream ()) {
				using (StreamWriter writer = new StreamWriter (memory)) {
					// The runtime type is serialized, so members of derived directories are
					// included.
					XmlSerializer xmlizer = new XmlSerializer (module.GetType ());
					xmlizer.Serialize (writer, module);
					writer.Flush ();
					// GetBuffer returns the whole internal buffer, so the capacity is trimmed
					// first to make it hold exactly the written bytes.
					memory.Capacity = (int)memory.Length;
					imageData = memory.GetBuffer ();
				}
			}
			return imageData;
		}

		private void saveObjectImage (byte[] imageData, string imageFile)
		{
			Stream binaryStream = Stream.Null;
			IntPtr fileHandle = IntPtr.Zero;
			try {
				using (binaryStream = new FileStream (imageFile, FileMode.Create, FileAccess.Write)) {
					// The raw handle is needed for FlushFileBuffers.
					fileHandle = ((FileStream)binaryStream).SafeFileHandle.DangerousGetHandle ();
					binaryStream.Write (imageData, 0, imageData.Length);
					// Flush moves the stream's buffer to the OS; FlushFileBuffers then asks the OS
					// to write it to disk before the file is renamed.
					binaryStream.Flush ();
					FlushFileBuffers (fileHandle);
				}
			}
			catch {
				try {
					binaryStream.Close ();
				}
				catch (IOException) {
					CloseHandle (fileHandle);
				}

				// The partly written file is deleted before the exception is rethrown.
				File.Delete (imageFile);
				throw;
			}
		}

		private FileStream acquireFileStream ()
		{
			if (this.fileStream == null)
				this.fileStream = new FileStream (this.getFullName (), FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);

			return this.fileStream;
		}

		private void releaseFileStream ()
		{
			if (this.fileStream != null) {
				this.fileStream.Close ();
				this.fileStream = null;
			}
		}

		/// <summary>
		/// Implicitly performs <see cref="Start()" />.
		/// </summary>
		/// <returns>The root directory itself.</returns>
		/// <remarks>
		/// <p>This method may perform <see cref="Migration.ModuleDirectory.CreateMemberDirectory (Migration.ModuleDirectory, string)" />, or
		/// <see cref="Migration.ModuleDirectory.LoadMemberDirectory (Type)" /> or <see cref="ValidateInstance ()" />. </p>
		/// </remarks>
		public void Start ()
		{
			// Validation must come first: getFullName supplies the "dir" file name only for a
			// validated instance.
			this.validateInstance ();
			this.acquireFileStream ();

			ModuleDirectory binaryDirectory = this.loadBinaryDirectory ();
			if (binaryDirectory == null)
				this.createBinaryDirectory ();

			ModuleDirectory profilesetDirectory = this.loadProfilesetDirectory ();
			if (profilesetDirectory == null)
				this.createProfilesetDirectory ();
		}

		private ModuleDirectory createBinaryDirectory ()
		{
			return this.createDirectory (new BinaryDirectory (), this.getBinaryPath ());
		}

		private ModuleDirectory createProfilesetDirectory ()
		{
			return this.createDirectory (new ProfilesetDirectory (), profilesetPath);
		}

		private ModuleDirectory createDirectory (ModuleDirectory directory, string directoryPath)
		{
			// A null argument throws ArgumentNullException; a member directory that cannot be
			// created throws InvalidOperationException.
			if (directory != null && directoryPath != null) {
				directory = this.CreateMemberDirectory (directory, directoryPath);
				if (directory != null)
					this.ChildDirectories.Add (directory);
				else
					throw new InvalidOperationException ();
			}
			else
				throw new ArgumentNullException ();

			return directory;
		}

		private ModuleDirectory loadBinaryDirectory ()
		{
			return this.loadDirectory (typeof (BinaryDirectory));
		}

		private ModuleDirectory loadProfilesetDirectory ()
		{
			return this.loadDirectory (typeof (ProfilesetDirectory));
		}

		private ModuleDirectory loadDirectory (Type directoryType)
		{
			ModuleDirectory directory = null;
			if (directoryType != null) {
				ModuleDirectoryCollection directories = this.GetDirectories (directoryType);
				// An already attached child of the type is reused. Otherwise one is loaded, and
				// the result is null when none is stored.
				if (directories.Count == 0) {
					directory = this.LoadMemberDirectory (directoryType);
					if (directory != null)
						this.ChildDirectories.Add (directory);
				}
				else
					directory = directories [0];
			}
			else
				throw new ArgumentNullException ();

			return directory;
		}

		private string getBinaryPath ()
		{
			string binaryPath = Path.GetDirectoryName (System.AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar);
			// Comparison ignores case. Only a base directory that is a direct child of the root
			// folder is recorded by folder name, e.g. root C:\App with base C:\App\bin gives
			// "bin". C:\AppX\bin passes the prefix test but stays absolute.
			if (binaryPath.ToUpper().StartsWith (this.FullPath.ToUpper())) {
				string parentPath = Path.GetDirectoryName (binaryPath);
				string binaryFolder = Path.GetFileName (binaryPath);
				if (parentPath.ToUpper () == this.FullPath.ToUpper())
					binaryPath = binaryFolder;
			}
			return binaryPath;
		}

		private void validateInstance ()
		{
			this.verifyInstance ();

			if (!this.isValidInstance ())
					this.ValidateInstance ();
		}

		/// <summary>
		/// Marks this root directory as validated.
		/// </summary>
		protected override void ValidateInstance ()
		{
			this.validated = true;
		}

		private bool isValidInstance ()
		{
			return this.validated;
		}

		/// <summary>
		/// Release all the memory resources this object uses.
		/// </summary>
		/// <param name="disposing">A value indicating whether the block is represented to be called from Dispose () or from the destructor.</param>
		protected override void Dispose (bool disposing)
		{
			// Repeated calls do nothing.
			if (!this.disposed) {
				if (disposing) {
					// The file stream is closed only on the Dispose path, not from the finalizer.
					this.releaseFileStream ();
				}

				this.disposed = true;
				base.Dispose (disposing);
                // After this, every member that calls verifyInstance throws
                // ObjectDisposedException.
                this.fileName = null;
				this.fileStream = null;
				this.validated = false;
			}
		}

		private void verifyInstance ()
		{
			if (this.disposed)
				throw new ObjectDisposedException (ToString ());
		}
		#endregion
    }
}
