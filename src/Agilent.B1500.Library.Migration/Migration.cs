/*
 * Converts an old directory-based library into per-profile stores under its profileset directory.
 * Main parses the arguments. The constructor checks DIRPATH and its "dir" file and opens a
 * DirectoryFoundation over it. Start then migrates the machine profile, the common profile and
 * each private profile that has known workspace information, verifies the library, and finally
 * deletes the old dir files and profile directories. Each profile migration loads the profile,
 * opens a Profile at $type\{guid} under the base path, saves an entry for each data module, moves
 * its file, and then unloads the profile. The workspace, basePath, removeFile and removeDir fields
 * exist only during Start. The queued old files and directories are deleted only after
 * verification succeeds.
 */
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Workspace.ServiceInterface;
using Agilent.B1500.Workspace;
using System;
using System.Collections;
using System.IO;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface.Entity;
using System.Reflection;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Migration...
	/// </summary>
	public class Migration 
	{

		/// <summary>
		/// Thrown when DIRPATH holds no directory or no dir file. Main catches it and exits with
		/// status 0 and no message.
		/// </summary>
		class NopException : ApplicationException
		{
			public NopException()
				: base()
			{
			}
		}

		/// <summary>
		/// Opened in the constructor. Start disposes its root directory and sets this to null near
		/// the end, so every helper that reads it must run before that point.
		/// </summary>
		private DirectoryFoundation foundation = null;

		/// <summary>
		/// Filled by initWorkspaceReminder during machine-profile migration. That happens before
		/// Start uses it to choose which private profiles to migrate.
		/// </summary>
		private WorkspaceReminder workspace = null;

		/// <summary>
		/// Full path of the profileset directory. It is the root for the $type\{guid} stores built
		/// by createTypeFullPath and createProfileFullPath.
		/// </summary>
		private string basePath = null;

		private string dirPath = null;

		/// <summary>
		/// Filled by registerDirFileRemoval and deleted in sweepRemainder.
		/// </summary>
		private ArrayList removeFile = null;

		/// <summary>
		/// Old profile directories, each queued only after its profile's migrateProfile has
		/// returned. They are deleted recursively in sweepRemainder.
		/// </summary>
		private ArrayList removeDir = null;

		/// <summary>
		/// A missing directory or a missing dir file means there is nothing to migrate
		/// (NopException, status 0). A null or empty DIRPATH value instead throws from getDirPath,
		/// which leads to status 1.
		/// </summary>
		private Migration(ArgumentList argList) 
		{
			dirPath = getDirPath(argList.GetArgValue("DIRPATH"));
			if (Directory.Exists(dirPath) == false) 
			{
				throw new NopException();
			}

			string dirFilePath = Path.Combine(dirPath, "dir");

			if (File.Exists(dirFilePath) == false) 
			{
				throw new NopException();
			}

			foundation = new DirectoryFoundation(dirFilePath);
		}

		/// <summary>
		/// Trims the value and resolves it against the current directory, so a relative " lib "
		/// becomes an absolute path. Null and empty values are rejected with argument exceptions.
		/// </summary>
		private string getDirPath(string path) 
		{
			if (path == null) 
			{
				throw new ArgumentNullException();
			}

			if (path.Length == 0) 
			{
				throw new ArgumentException();
			}

			return Path.GetFullPath(path.Trim());
		}


		/// <summary>
		/// Machine then common migration must run before the private loop, because
		/// migrateMachineProfile fills the workspace reminder. Private profiles with no workspace
		/// information are skipped silently. Each stage prints " failed." and rethrows, and the
		/// finally clears the per-run state whether or not the run succeeds.
		/// </summary>
		private void Start()
		{
			DirectoryFoundation bedrock = foundation;
			if (bedrock != null) 
			{
				workspace = new WorkspaceReminder();

				basePath = bedrock.ProfilesetDirectory.FullPath;

				removeFile = new ArrayList();
				removeDir = new ArrayList();
				
				try 
				{
					removeReserveFile();
					Console.WriteLine("");
					Console.WriteLine("Migrating over to A.02.xx ...");

					Console.Write("Migrating System data...");
					try 
					{

						// Migrate machine-profile data.
						migrateMachineProfile(); 
	
						// Migrate common-profile data.
						migrateCommonProfile();

						Console.WriteLine(" done.");
					} 
					catch 
					{
						Console.WriteLine(" failed.");
						throw;
					}

					// Migrate local-profile data one by one.
					ProfileDescriptor[] privateProfiles = bedrock.GetProfiles(new PrivateProfile());
					// Only the first private descriptor's type and ID are checked. If that store
					// is absent, the whole type directory is wiped and recreated before any
					// private profile is migrated.
					if (privateProfiles.Length > 0) 
					{
						ProfileDescriptor privateProfile = privateProfiles[0];

						// Clean up new directory for profiles.
						if (checkProfilePresence(privateProfile.ProfileType, privateProfile.ModuleId) == false) 
						{
							cleanupProfileStore(privateProfile.ProfileType);
						}
						
						WorkspaceInfo workspaceInfo = null;
						foreach (ProfileDescriptor workspaceProfile in privateProfiles) 
						{
							workspaceInfo = workspace.GetInfo(workspaceProfile.ModuleId);
							if (workspaceInfo != null) 
							{
								Console.Write("Migrating User data '{0}'...", workspaceInfo.Name);

								try 
								{
									migratePrivateProfile(workspaceProfile);
									Console.WriteLine(" done.");
								} 
								catch 
								{
									Console.WriteLine(" failed.");
									throw;
								}
							}
						}
					}

					// Runs before anything is queued from the dir files or swept, so a
					// verification failure throws before any queued file or directory is deleted.
					Console.Write("Verifying Migration...");
					VerifyMigration(dirPath);
					Console.WriteLine(" done.");

					Console.Write("Closing Migration process...");
					try 
					{
						// getDirFiles reads the root directory, so registration has to come before
						// Dispose. After foundation is null, only sweepRemainder runs, and it
						// works solely from the queued lists.
						registerDirFileRemoval();
						bedrock.RootDirectory.Dispose();
						foundation = null;
						sweepRemainder();

						Console.WriteLine(" done.");
					} 
					catch 
					{
						Console.WriteLine(" failed.");
						throw;
					}
				} 
				finally 
				{
					workspace = null;
					basePath = null;
					removeFile = null;
					removeDir = null;
				}
			}
		}
		private static void VerifyMigration(string dirPath) 
		{
			LibraryInspector inspector = new LibraryInspector(dirPath);
			inspector.InspectLibraryCorruption();
		}

		/// <summary>
		/// The profile is unloaded and the Profile disposed in the finally whether migration
		/// succeeds or not. The old profile directory is queued for deletion only after
		/// migrateProfile returns.
		/// </summary>
		private void migrateMachineProfile() 
		{
			DirectoryFoundation bedrock = foundation;
			Profile profile = null;

			ProfileDescriptor machineProfile = loadMachineProfile();
			try 
			{
				// Init Workspace Info
				initWorkspaceReminder();

				// If this profile's $type\{guid} directory is missing, the whole type directory is
				// deleted and recreated, which drops leftovers of that type. If it exists, it is
				// kept, and migrateProfile skips modules whose destination file is already there.
				if (checkProfilePresence(machineProfile.ProfileType, machineProfile.ModuleId) == false)
				{
					cleanupProfileStore(machineProfile.ProfileType);
				}

				profile = createProfile(machineProfile.ProfileType, machineProfile.ModuleId);
				migrateProfile(profile);
				removeDir.Add(bedrock.ProfileDirectory.FullPath);
			} 
			finally 
			{
				bedrock.UnloadProfile(machineProfile.ModuleId);
				if (profile != null) 
				{
					profile.Dispose();
				}
			}

			return;
		}

		/// <summary>
		/// Takes the first machine-category descriptor and loads it. LoadProfile throws
		/// ProfileLoadException if another ID ends up loaded. Returns null when there is no machine
		/// profile.
		/// </summary>
		private ProfileDescriptor loadMachineProfile() 
		{

			DirectoryFoundation bedrock = foundation;

			ProfileDescriptor[] machProfiles =  bedrock.GetProfiles(new MachineProfile());

			ProfileDescriptor machProfile = null;

			if (machProfiles.Length > 0) 
			{
				machProfile =  machProfiles[0];
				bedrock.LoadProfile(machProfile.ModuleId);
			}

			return machProfile;
		}

		/// <summary>
		/// Registers the path of every workspace module in every data module directory. A file that
		/// cannot be loaded, or whose profile ID is already registered (Hashtable.Add throws on a
		/// duplicate key), is dropped by the empty catch.
		/// </summary>
		private void initWorkspaceReminder() 
		{

			DirectoryFoundation bedrock = foundation;

			foreach (ModuleDirectory dir in bedrock.DataModuleDirectories) 
			{
				ModuleDescriptor[] worksDesc = bedrock.GetDataModules(dir, new WorkspaceData());
				foreach (ModuleDescriptor workDesc in worksDesc) 
				{
					string path = Path.Combine(dir.FullPath, workDesc.FilePath);
					path = Path.Combine(path, workDesc.FileName);
					try 
					{
						workspace.Add(path);
					} 
					catch 
					{
					}
				}
			}

			return;
		}

		/// <summary>
		/// Follows the same load, prepare, migrate, queue and unload sequence as
		/// migrateMachineProfile, without the workspace scan.
		/// </summary>
		private void migrateCommonProfile() 
		{
			DirectoryFoundation bedrock = foundation;
			Profile profile = null;

			ProfileDescriptor commonProfile = loadCommonProfile();
			try 
			{
				if (checkProfilePresence(commonProfile.ProfileType, commonProfile.ModuleId) == false) 
				{
					cleanupProfileStore(commonProfile.ProfileType);
				}

				profile = createProfile(commonProfile.ProfileType, commonProfile.ModuleId);
				migrateProfile(profile);
				removeDir.Add(bedrock.ProfileDirectory.FullPath);
			} 
			finally 
			{
				bedrock.UnloadProfile(commonProfile.ModuleId);
				if (profile != null) 
				{
					profile.Dispose();
				}
			}

			return;
		}

		private ProfileDescriptor loadCommonProfile() 
		{

			DirectoryFoundation bedrock = foundation;
			ProfileDescriptor[] comProfiles =  bedrock.GetProfiles(new CommonProfile());

			ProfileDescriptor comProfile = null;

			if (comProfiles.Length > 0) 
			{
				
				comProfile = comProfiles[0];
				bedrock.LoadProfile( comProfile.ModuleId);
			}

			return comProfile;
		}

		/// <summary>
		/// The caller picks the descriptor. After the data modules are moved, the workspace file
		/// registered for this profile is copied into the new store as inf.dat, overwriting any
		/// existing copy.
		/// </summary>
		private void migratePrivateProfile(ProfileDescriptor pdesc) 
		{
			DirectoryFoundation bedrock = foundation;

			Profile profile = null;

			bedrock.LoadProfile(pdesc.ModuleId);
			try 
			{
				profile = createProfile(pdesc.ProfileType, pdesc.ModuleId);
				migrateProfile(profile);
				removeDir.Add(bedrock.ProfileDirectory.FullPath);

				
				File.Copy(workspace.GetPath(pdesc.ModuleId), createWorkspaceInfoPath(profile.BasePath),true);
			} 
			finally 
			{
				bedrock.UnloadProfile(pdesc.ModuleId);
				if (profile != null) 
				{
					profile.Dispose();
				}
			}

			return;
		}

		/// <summary>
		/// The reserve file is the root directory file with its extension changed to "rsv".
		/// File.Delete raises no error when that file does not exist.
		/// </summary>
		private void removeReserveFile() 
		{
			DirectoryFoundation bedrock = foundation;
			string reservePath = Path.ChangeExtension(bedrock.RootDirectory.FullName, "rsv");
			File.Delete(reservePath);
		}

		/// <summary>
		/// Each dir file is queued together with its "bak" sibling, so "X.dat" queues both "X.dat"
		/// and "X.bak".
		/// </summary>
		private void registerDirFileRemoval() 
		{
			foreach (string dirFiles in getDirFiles()) 
			{
				removeFile.Add(dirFiles);
				removeFile.Add(Path.ChangeExtension(dirFiles, "bak"));
			}
		}

		/// <summary>
		/// Collects the paths of the root's directory-data modules (directory path + FilePath +
		/// FileName) plus the root file itself.
		/// </summary>
		private string[] getDirFiles() 
		{
			DirectoryFoundation bedrock = foundation;
			ArrayList pathList = new ArrayList();

			ModuleDirectory directory =  bedrock.RootDirectory;
			ModuleDescriptor[] dataModules =  bedrock.GetDataModules(directory, new ModuleDirectory.ModuleDirectoryData());
			
			foreach (ModuleDescriptor dataModule in dataModules) 
			{
				string path = Path.Combine(directory.FullPath, dataModule.FilePath);
				path = Path.Combine(path, dataModule.FileName);
				pathList.Add(path);
			}
			pathList.Add(bedrock.RootDirectory.FullName);

			return (string[])pathList.ToArray(typeof(String));
		}

		/// <summary>
		/// Any queued file whose path contains the executing assembly's folder is left in place, so
		/// files beside the tool survive. Queued directories are deleted recursively when they
		/// still exist.
		/// </summary>
		private void sweepRemainder() 
		{
			string basePath;
			foreach (string removeFilePath in removeFile) 
			{
				basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				if (removeFilePath.Contains(basePath) == false)
				{
					File.Delete(removeFilePath);
				}
			}

			foreach (string removeDirPath in removeDir) 
			{
				if (Directory.Exists(removeDirPath)) 
				{
					Directory.Delete(removeDirPath, true);
				}
			}
		}

		/// <summary>
		/// Walks every data module directory, skipping internal modules and the directory and
		/// workspace categories. A module is copied only when its source exists and its destination
		/// does not, so a rerun skips modules already moved. The entry is saved with the module's
		/// dependencies and empty data before the move. If File.Move fails, the entry is removed
		/// and the exception rethrown, so the store does not keep an entry without its file.
		/// </summary>
		private void migrateProfile(Profile profile) 
		{
			DirectoryFoundation bedrock = foundation;

			int count = bedrock.GetDataModules().Length;
			int counter = 0;

			try 
			{
				ModuleDescriptor[] moduleSource = null;

				string fileName = null;
				string filePath = null;
				string newFileName = null;

				ModuleInfo newModuleProfile = null;

				foreach (ModuleDirectory moduleDirSource in bedrock.DataModuleDirectories) 
				{
					moduleSource = bedrock.GetDataModules(moduleDirSource, this.exclusiveCategories);

					foreach(ModuleDescriptor moduleDesc in moduleSource) 
					{
						newFileName = createModuleFilePath(moduleDesc.FilePath, moduleDesc.FileName, moduleDesc.ModuleType, moduleDesc.CategoryType);
						fileName =  Path.Combine(Path.Combine(moduleDirSource.FullPath, moduleDesc.FilePath), moduleDesc.FileName);

						filePath = Path.Combine(profile.BasePath, newFileName);

						if (File.Exists(fileName) && File.Exists(filePath) == false) 
						{
							newModuleProfile = new ModuleInfo(moduleDesc.ModuleId , 
								moduleDesc.RelationId, moduleDesc.Properties, 
								moduleDesc.ModuleType, moduleDesc.CategoryType , newFileName);
							profile.Save(newModuleProfile, bedrock.GetDependencies(moduleDirSource, moduleDesc.ModuleId), new byte[0]);
							try 
							{
								File.Move(fileName , filePath);
							} 
							catch (Exception) 
							{
								profile.Remove(newModuleProfile.ModuleId);
								throw;
							}
						}
						Console.Write("", ((float)(++counter))/count);
					}
				}
			} 
			finally 
			{
				Console.Write("");
			}
		}

		/// <summary>
		/// Directory-data and workspace modules are handled separately: dir files are deleted and
		/// workspaces are copied as inf.dat. For that reason migrateProfile excludes both category
		/// codes.
		/// </summary>
		private int[] exclusiveCategories 
		{
			get 
			{
				ModuleCategory dir = new ModuleDirectory.ModuleDirectoryData();
				ModuleCategory wks = new WorkspaceData();

				return new int[] {dir.CategoryType, wks.CategoryType};
			}
		}

		/// <summary>
		/// Type and category are written as "$" followed by 8 lowercase hex digits each. For
		/// example, type 26 and category 255 with sub-path "sub" and file "f" give
		/// "$0000001a$000000ff\sub\f".
		/// </summary>
		private string createModuleFilePath(string filePath, string fileName, int moduleType, int categoryType) 
		{
			return Path.Combine(string.Format("${0:x8}${1:x8}", moduleType, categoryType), filePath, fileName);
		}
		private void cleanupProfileStore(int profileType) 
		{

			string typePath = createTypeFullPath(profileType);
			if (Directory.Exists(typePath)) 
			{
				Directory.Delete(typePath, true);
			} 

			Directory.CreateDirectory(typePath);
		}

		private bool checkProfilePresence(int profileType, Guid profileId) 
		{
			string profilePath = createProfileFullPath(profileType,profileId);
			return Directory.Exists(profilePath);
		}

		private Profile createProfile(int profileType, Guid profileId) 
		{
			string profilePath = createProfileFullPath(profileType,profileId);
			Profile profile = new Profile(profilePath, Profile.Access.ReadWrite);
			return profile;
		}

		/// <summary>
		/// Profile type 3 gives "$00000003". createProfilePath then appends the GUID in braced "B"
		/// form, as in "$00000003\{…}".
		/// </summary>
		private string createTypePath(int profileType) 
		{
			return string.Format("${0:x8}" , profileType);
		}
		private string createTypeFullPath(int profileType) 
		{
			return Path.Combine(this.basePath , createTypePath(profileType));
		}

		private string createProfilePath(int profileType, Guid profileId) 
		{
			return Path.Combine(createTypePath(profileType) , profileId.ToString("B"));
		}
		private string createProfileFullPath(int profileType, Guid profileId) 
		{
			return Path.Combine(this.basePath , createProfilePath(profileType,profileId));
		}

		private string createWorkspaceInfoPath(string path) 
		{
			return Path.Combine(path, "inf.dat");
		}

		/// <summary>
		/// No arguments, or neither DIRPATH nor ?, prints help and returns 1, while /? prints help
		/// and returns 0. /F is set before construction so the library uses built-in files.
		/// NopException returns 0 silently, and any other exception is written to stderr and
		/// returns 1.
		/// </summary>
		private static int Main(string[] args) 
		{
			ArgumentList argList = new ArgumentList(args);
	
			// && binds tighter than ||, so this reads as: no arguments, or (no DIRPATH and no ?).
			if ( args.Length == 0 || argList.Contains("DIRPATH") == false && argList.Contains("?") == false) {

				PrintHelp(Console.Out);
				return 1;
			}

			if (argList.Contains("?")) {

				PrintHelp(Console.Out);
				return 0;
			}

			if (argList.Contains("F") == true) 
			{
				ModuleDescriptor.UseBuiltinFiles = true;
			} 

			int statusCode = 0;
			try 
			{
				Migration instance = new Migration(argList);
				instance.Start();
				return 0;
			} 
			catch (NopException) 
			{
				// terminate ... 
			} 
			catch (Exception ex) 
			{
				Console.Error.WriteLine(ex);
				statusCode = 1;
			}

			return statusCode;
		}

		private static void PrintHelp(TextWriter writer) {

			writer.Write(
				"\r\n\r\n"+
				"LibMigr:\r\n" +
				"   This tool converts EasyEXPERT database for A.01.xx into that for A.02.xx or latar.\r\n\r\n" +
				"USAGE:\r\n\r\n" +
				"   LibMigr.exe /DIRPATH:PATH  [/F]\r\n\r\n" +
				"      Convert a database specified by PATH into a database for A.02.xx.\r\n" +
				"      If a database specified is not for A.01.xx, this program exits with status 0.  \r\n" +
				"   \r\n      OPTIONS:\r\n" +
				"         /F: Use built-in dir file.\r\n" +
				"   \r\n         If you do not specify /F option, execution will be terminated abnormally \r\n" +
				"         when C:\\Program Files\\Agilent\\B1500\\EasyEXPERT\\Service\\dir does not \r\n" +
				"         exist.\r\n" +
				"   \r\n" +
				"   LibMigr.exe /?\r\n      Display this. \r\n\r\n" +
				"   \r\n" +
				"   Exit status is 0 if OK, 1 if serious trouble.\r\n\r\n" +
				"(c) Copyright 2004, 2005, 2008 Agilent Technologies\r\n\r\n");
		}


		/// <summary>
		/// Maps profile GUIDs to workspace information and source file path. Add throws on an
		/// unreadable file or a duplicate ID, and both getters return null for an unknown ID.
		/// </summary>
		private class WorkspaceReminder 
		{

			private class InfoBinding 
			{

				public readonly WorkspaceInfo WorkspaceInfo = null;
				public readonly string FilePath = null;

				public InfoBinding(WorkspaceInfo info, string path) 
				{
					WorkspaceInfo = info;
					FilePath = path;
				}

			}

			private Hashtable workspaces = null;

			public WorkspaceReminder() 
			{
				workspaces = new Hashtable();
			}

			public void Add(string path) 
			{
				byte[] buf = FileOperator.Load(path);

				using (WorkspaceModule wksModule = WorkspaceModule.CreateModuleInstance(buf)) 
				{
					// Modules that yield no instance or no information are skipped without error.
					if (wksModule != null && wksModule.Information != null) 
					{
						WorkspaceInfo info = wksModule.Information;
						Guid profileId = info.ModuleId;

						workspaces.Add(profileId, new InfoBinding(info, path));
					} 
				}
			}

			public WorkspaceInfo GetInfo(Guid profileId) 
			{
				WorkspaceInfo result = null;

				InfoBinding binding = (InfoBinding) workspaces[profileId];
				if (binding != null) 
				{
					result = binding.WorkspaceInfo;
				}

				return result;
			}

			public string GetPath(Guid profileId) 
			{
				string result = null;

				InfoBinding binding = (InfoBinding) workspaces[profileId];
				if (binding != null) 
				{
					result = binding.FilePath;
				}

				return result;
			}
		}

		private class WorkspaceData : DataModule 
		{
			/// <summary>
			/// The code is a hash of "Agilent.B1500.Workspace.WorkspaceModule+" followed by this
			/// class's own name, "WorkspaceData". It is used both to select workspace modules and
			/// to exclude them.
			/// </summary>
			public override int CategoryType 
			{
				get 
				{
					return Category.HashAsciiString("Agilent.B1500.Workspace.WorkspaceModule+" + this.GetType().Name); 
				}
			}
		}

		

		/// <summary>
		/// Each property below queries the root directory again and returns the first subdirectory
		/// of the requested type, or null when there is none.
		/// </summary>
		private class DirectoryFoundation 
		{
			private RootDirectory rootDirectory = null;

			public DirectoryFoundation(string path) 
			{
				rootDirectory = Agilent.B1500.Library.Migration.RootDirectory.StartInstance(path);
			}

			public RootDirectory RootDirectory 
			{
				get 
				{
					return rootDirectory;
				}
			}

			public BinaryDirectory BinaryDirectory 
			{
				get 
				{
					return (BinaryDirectory) getModuleDirectory(typeof(BinaryDirectory));
				}
			}

			public ProfilesetDirectory ProfilesetDirectory 
			{
				get 
				{
					return (ProfilesetDirectory) getModuleDirectory (typeof(ProfilesetDirectory));
				}
			}

			public ProfileDirectory ProfileDirectory 
			{
				get 
				{
					return (ProfileDirectory) getModuleDirectory(typeof(ProfileDirectory));
				}
			}

			public ModuleDirectory[] DataModuleDirectories 
			{
				get 
				{
					return getDataModuleDirectories();
				}
			}

			private ModuleDirectory getModuleDirectory(Type type) 
			{
				ModuleDirectory result = null;

				ModuleDirectory.ModuleDirectoryCollection collection = RootDirectory.GetDirectories(type);
				if (collection.Count > 0) 
				{ 
					result = collection[0];
				}

				return result;
			}

			/// <summary>
			/// The data module directories are the subdirectories of the profile directory. The
			/// result is an empty array when there is no profile directory.
			/// </summary>
			private ModuleDirectory[] getDataModuleDirectories() 
			{

				ModuleDirectory.ModuleDirectoryCollection collection = new ModuleDirectory.ModuleDirectoryCollection();
				ModuleDirectory profileDirectory = this.ProfileDirectory;
				if (profileDirectory != null) 
				{
					collection = profileDirectory.GetDirectories();
				}
				
				ModuleDirectory[] result = new ModuleDirectory[collection.Count];
				collection.CopyTo(result);

				return result;
			}

			public ProfileDescriptor[] GetProfiles(ProfileCategory profileCategory) 
			{
				ProfilesetDirectory.ProfileDescriptorCollection profileDescriptorCollection = ProfilesetDirectory.ProfilesetControl.GetProfilesForCategory(profileCategory);
				ProfileDescriptor[] profileDescriptors = new ProfileDescriptor[profileDescriptorCollection.Count];
				profileDescriptorCollection.CopyTo(profileDescriptors);
				return profileDescriptors;
			}

			/// <summary>
			/// A system exception, or a loaded ID that differs from the one requested, becomes a
			/// ProfileLoadException.
			/// </summary>
			public Guid LoadProfile(Guid moduleId) 
			{

				Guid loadedId = Guid.Empty;

				try 
				{
					loadedId = ProfilesetDirectory.LoadProfile(moduleId);
				
					if (loadedId != moduleId) 
					{
						throw new ProfileLoadException();
					}
				} 
				catch (System.SystemException ex) 
				{
					throw new ProfileLoadException(ex);
				}
				
				return loadedId;
			}

			/// <summary>
			/// A system exception is wrapped the same way as in LoadProfile.
			/// </summary>
			public void UnloadProfile(Guid moduleId) 
			{
				try 
				{
					ProfilesetDirectory.UnloadProfile(moduleId);
				} 
				catch (System.SystemException ex) 
				{
					throw new ProfileLoadException(ex);
				}
			}

			/// <summary>
			/// Concatenates the non-internal modules of every data module directory, with no
			/// category exclusion.
			/// </summary>
			public ModuleDescriptor[] GetDataModules() 
			{
				
				ModuleDirectory.ModuleDescriptorCollection tmc = new ModuleDirectory.ModuleDescriptorCollection();
		
				foreach(ModuleDirectory tmdir in DataModuleDirectories) {
			
					tmc.AddRange(GetDataModules(tmdir));
				}

				ModuleDescriptor[] result = new ModuleDescriptor[tmc.Count];
				tmc.CopyTo(result);
	
				return result;
			}

			public ModuleDescriptor[] GetDataModules(ModuleDirectory directory) 
			{
				return GetDataModules(directory, (int[])null);
			}

			/// <summary>
			/// Internal modules are always dropped. A null exclusion keeps every category, while
			/// otherwise a module whose category appears in the array is left out.
			/// </summary>
			public ModuleDescriptor[] GetDataModules(ModuleDirectory directory, int[] exclusion) 
			{
	
				ModuleDirectory.ModuleDescriptorCollection tmc = new ModuleDirectory.ModuleDescriptorCollection();
	
				if (directory != null) 
				{
		
					
					ModuleDirectory.ModuleDescriptorCollection modules = directory.ModuleControl.GetModules();
					foreach (ModuleDescriptor module in modules)
					{
						if ((module.Properties & ModuleDescriptor.PropertyBits.InternalModule) == 0) 
						{
							if (exclusion == null || Array.IndexOf(exclusion, module.CategoryType) < 0) 
							{
								tmc.Add( module );
							} 
						}
					}
				} 
					
				ModuleDescriptor[] result = new ModuleDescriptor[tmc.Count];
				tmc.CopyTo(result);

				return result;
			}

			/// <summary>
			/// Lets the directory do the category match, then drops internal modules. A null
			/// directory gives an empty array.
			/// </summary>
			public ModuleDescriptor[] GetDataModules(ModuleDirectory directory, ModuleCategory category) 
			{
				
				ModuleDirectory.ModuleDescriptorCollection tmc = new ModuleDirectory.ModuleDescriptorCollection();

				if (directory != null) 
				{
					ModuleDirectory.ModuleDescriptorCollection modules = directory.ModuleControl.GetModulesForCategory(category);
					
					foreach (ModuleDescriptor module in modules) 
					{
						if ((module.Properties & ModuleDescriptor.PropertyBits.InternalModule) == 0) 
						{
							tmc.Add( module );
						}
					}
				}
			
				ModuleDescriptor[] result =  new ModuleDescriptor[tmc.Count];
				tmc.CopyTo(result);
	
				return result;
			}

			/// <summary>
			/// Returns the IDs that the module depends on in that directory, or an empty array for
			/// a null directory.
			/// </summary>
			public Guid[] GetDependencies(ModuleDirectory directory, Guid moduleId)
			{
				GuidCollection tmc = new GuidCollection();

				if (directory != null) tmc = directory.DependencyControl.GetDependedModules(moduleId);

				Guid[] result = new Guid[tmc.Count];
				tmc.CopyTo(result);

				return result;
			}
		}
	}
}
