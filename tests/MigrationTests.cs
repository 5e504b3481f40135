/*
 * Runs the migration program end to end on sample databases written into a temporary folder, then
 * checks its exit code, its progress lines and the lib folder it leaves. Each test writes a
 * database with SampleDatabase.Write, may damage or extend it, and calls ProgramTests.Run with
 * /DIRPATH. Some tests then read the migrated profiles back through Profile and DependencyTable.
 * assertMigrated compares every migrated data module with the identifiers and texts the sample
 * database recorded. snapshot turns the whole folder into one string, so a second run can be shown
 * to change nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Agilent.B1500.Library;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Workspace;
using EasyExpertA01;
using Xunit;

// The migration, through Migration.Main as the program runs it, on sample databases that the
// EasyEXPERT A.01 stand-in writes through the project's own A.01 classes.
public class MigrationTests
{
	[Fact]
	public void MigratesAnA01Database()
	{
		using (TempFolder folder = new TempFolder())
		{
			// The second argument is true here; BuiltinDirFileStandsInForTheServiceFolder passes
			// false, and its run is then refused unless /F is given.
			SampleDatabase database = SampleDatabase.Write(folder.Path, true);
			string lib = Path.Combine(folder.Path, "lib");

			// The program runs as a separate dotnet process, so the test sees only its console
			// output, its exit code and the files it leaves.
			ProgramTests.Result result = ProgramTests.Run("/DIRPATH:" + folder.Path);

			Assert.Equal(0, result.ExitCode);
			// Contains does not check order: each stage only has to report "done." somewhere in
			// the output, with one line per name in SampleDatabase.UserNames.
			Assert.Contains("Migrating System data... done.", result.Output);
			Assert.Contains("Migrating User data 'user1'... done.", result.Output);
			Assert.Contains("Migrating User data 'user2'... done.", result.Output);
			Assert.Contains("Verifying Migration... done.", result.Output);
			Assert.Contains("Closing Migration process... done.", result.Output);

			// The name argument is the prefix of each module's text, so the machine profile's
			// modules must read "machine 0", "machine 1" and so on.
			assertMigrated(lib, new MachineProfile(), database.MachineProfile, database, "machine");
			assertMigrated(lib, new CommonProfile(), database.CommonProfile, database, "common");
			for (int i = 0; i < database.PrivateProfiles.Length; i++)
			{
				// PrivateProfiles and UserNames run in parallel, so profile i must carry the texts
				// and the workspace name of user i.
				string path = assertMigrated(lib, new PrivateProfile(), database.PrivateProfiles[i], database, SampleDatabase.UserNames[i]);
				// LoadInfo returns the profile's info bytes, from which the workspace module is
				// rebuilt; its id must equal the profile id it was migrated into.
				using (Profile profile = new Profile(path, Profile.Access.Read))
				using (WorkspaceModule workspace = WorkspaceModule.CreateModuleInstance(profile.LoadInfo()))
				{
					Assert.Equal(database.PrivateProfiles[i], workspace.Information.ModuleId);
					Assert.Equal(SampleDatabase.UserNames[i], workspace.Information.Name);
				}
			}

			// The old dir files and profile folders are gone.
			Assert.Equal(new[] { "lib" }, Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName));
			// Every entry left under lib has a name starting with "$"; no braced profile folder is
			// left there.
			Assert.All(Directory.GetFileSystemEntries(lib), entry => Assert.StartsWith("$", Path.GetFileName(entry)));

			// A second run over the migrated folder must exit 0 and leave every file byte for byte
			// as it was.
			string migrated = snapshot(folder.Path);
			Assert.Equal(0, ProgramTests.Run("/DIRPATH:" + folder.Path).ExitCode);
			Assert.Equal(migrated, snapshot(folder.Path));
		}
	}

	[Fact]
	public void BuiltinDirFileStandsInForTheServiceFolder()
	{
		using (TempFolder folder = new TempFolder())
		{
			SampleDatabase database = SampleDatabase.Write(folder.Path, false);
			// Service/dir ships in the test output folder beside LibMigr.dll, not in the database
			// folder.
			string builtin = Path.Combine(AppContext.BaseDirectory, "Service", "dir");

			ProgramTests.Result refused = ProgramTests.Run("/DIRPATH:" + folder.Path);

			// Without /F the program exits 1, names the service folder's dir file in its error
			// output, and leaves the database's own dir file in place.
			Assert.Equal(1, refused.ExitCode);
			Assert.Contains(Path.Combine(SampleDatabase.ServicePath, "dir"), refused.Error);
			Assert.True(File.Exists(Path.Combine(folder.Path, "dir")));

			// With /F the same database migrates; the database's dir file is consumed, while the
			// file in the output folder stays.
			ProgramTests.Result result = ProgramTests.Run("/DIRPATH:" + folder.Path, "/F");

			Assert.Equal(0, result.ExitCode);
			assertMigrated(Path.Combine(folder.Path, "lib"), new MachineProfile(), database.MachineProfile, database, "machine");
			Assert.False(File.Exists(Path.Combine(folder.Path, "dir")));
			Assert.True(File.Exists(builtin));
		}
	}

	[Fact]
	public void APrivateProfileWithoutWorkspaceStaysBehind()
	{
		using (TempFolder folder = new TempFolder())
		{
			SampleDatabase.Write(folder.Path, true);
			// Opens the written database through its dir file so that one more private profile,
			// with no workspace module, can be added before the run.
			RootDirectory root = RootDirectory.StartInstance(Path.Combine(folder.Path, "dir"));
			Guid orphan = ((ProfilesetDirectory)root.GetDirectories(typeof(ProfilesetDirectory))[0]).CreateProfile(new PrivateProfile());
			root.Dispose();

			Assert.Equal(0, ProgramTests.Run("/DIRPATH:" + folder.Path).ExitCode);

			// The added profile's braced folder stays directly under lib, and no copy of it
			// appears under $00000004.
			Assert.True(Directory.Exists(Path.Combine(folder.Path, "lib", orphan.ToString("B"))));
			Assert.False(Directory.Exists(Path.Combine(folder.Path, "lib", "$00000004", orphan.ToString("B"))));
		}
	}

	[Fact]
	public void AProfileThatCannotBeLoadedFailsTheMigration()
	{
		using (TempFolder folder = new TempFolder())
		{
			SampleDatabase database = SampleDatabase.Write(folder.Path, true);
			// Removing the common profile's dir file makes that profile impossible to load.
			File.Delete(Path.Combine(folder.Path, "lib", database.CommonProfile.ToString("B"), "dir"));

			ProgramTests.Result result = ProgramTests.Run("/DIRPATH:" + folder.Path);

			// The System stage reports failure, the exception type reaches the error output, and
			// the database's dir file is left in place.
			Assert.Equal(1, result.ExitCode);
			Assert.Contains("Migrating System data... failed.", result.Output);
			Assert.Contains("ProfileLoadException", result.Error);
			Assert.True(File.Exists(Path.Combine(folder.Path, "dir")));
		}
	}

	// Checks a migrated profile: its tables, and each data module's file, relation and dependencies; returns its folder.
	private static string assertMigrated(string lib, ProfileCategory category, Guid profileId, SampleDatabase database, string name)
	{
		// Profiles land in a folder named by their type in eight lowercase hex digits, e.g. a type
		// of 0x1a gives lib\$0000001a\{profile id}.
		string path = Path.Combine(lib, string.Format("${0:x8}", category.ProfileType), profileId.ToString("B"));
		// Data module files sit in a subfolder named by module type and category type, each in
		// eight hex digits; types 2 and 7 would give "$00000002$00000007".
		string modulePath = string.Format("${0:x8}${1:x8}", new DataModule().ModuleType, new SampleModule.SampleData().CategoryType);
		// The entries of DataModules are stored untyped and are cast back to the module id array
		// of this profile.
		Guid[] moduleIds = (Guid[])database.DataModules[profileId];

		using (Profile profile = new Profile(path, Profile.Access.Read))
		using (DependencyTable dependencies = new DependencyTable(Path.Combine(path, "dep.tbl"), PageOperator.Mode.Read, PageOperator.Access.Read, PageOperator.Share.Read))
		{
			for (int i = 0; i < moduleIds.Length; i++)
			{
				ModuleInfo info = profile.Query(moduleIds[i]);
				Assert.Equal(typeof(SampleModule).GUID, info.RelationId);
				Assert.StartsWith(modulePath + Path.DirectorySeparatorChar, info.FilePath);
				using (MemoryStream image = new MemoryStream(profile.Load(info)))
				{
					// Each module file holds an XML-serialized SampleModule whose Text is the
					// name, a space and the index, e.g. "user1 1" for user1's second module.
					Assert.Equal(name + " " + i, ((SampleModule)new XmlSerializer(typeof(SampleModule)).Deserialize(image)).Text);
				}
				// The sample modules form a chain: module i depends only on module i-1, and the
				// first depends on nothing.
				Assert.Equal(i == 0 ? new Guid[0] : new[] { moduleIds[i - 1] }, dependencies.QueryDependonIds(moduleIds[i]));
			}
		}
		// Workspace modules are not migrated as modules.
		Assert.Equal(moduleIds.Length, Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).Length);
		return path;
	}

	private static string snapshot(string folder)
	{
		// Paths are sorted so the string does not depend on enumeration order, and file contents
		// are Base64-encoded so any byte change shows.
		return string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(file => file)
			.Select(file => file + " " + Convert.ToBase64String(File.ReadAllBytes(file))));
	}
}
