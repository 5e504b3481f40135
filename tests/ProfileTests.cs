/*
 * Tests the profile store on disk: module records saved with their dependencies, queries and loads
 * after reopening, removals done at once or held until Flush, and removals across a parent and a
 * dependent profile. It also covers completing an interrupted removal from the operation log, and
 * LibraryInspector. The save helper writes both the record and the module file. interruptRemoval
 * leaves the operation log that reopening or inspection must complete.
 */
using System;
using System.IO;
using Agilent.B1500.Library;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using Xunit;

// The A.02 profile store and the shakedown of the library folder.
public class ProfileTests
{
	/// <summary>
	/// One relation id shared by every module the tests save, so QueryByRelationId can find them
	/// all.
	/// </summary>
	private static readonly Guid relation = Guid.NewGuid();

	// Saves a module with its file; returns its identifier.
	private static Guid save(Profile profile, ModuleProperties properties, params Guid[] dependonIds)
	{
		Guid moduleId = Guid.NewGuid();
		// The file path is relative to the profile's BasePath.
		ModuleInfo info = new ModuleInfo(moduleId, relation, properties, 2, 7, Path.Combine("$00000002$00000007", moduleId.ToString("B") + ".xml"));
		// The record is saved with an empty image; the next line writes the file itself with the
		// id's 16 bytes, which Load must later return.
		profile.Save(info, dependonIds, new byte[0]);
		File.WriteAllBytes(Path.Combine(profile.BasePath, info.FilePath), moduleId.ToByteArray());
		return moduleId;
	}

	// Writes the operation log of a removal that was interrupted, as Profile writes it.
	private static void interruptRemoval(string profilePath, Guid moduleId)
	{
		// File.Create truncates any earlier log; BinaryWriter writes each int as four
		// little-endian bytes and then the id's 16 bytes.
		using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(profilePath, "ope.log"))))
		{
			writer.Write(0);
			writer.Write(1);
			writer.Write(moduleId.ToByteArray());
		}
	}

	[Fact]
	public void ModulesAreSavedQueriedAndLoadedAfterReopening()
	{
		using (TempFolder folder = new TempFolder())
		{
			string path = Path.Combine(folder.Path, "profile");
			Guid depended;
			Guid moduleId;
			using (Profile profile = new Profile(path, Profile.Access.ReadWrite))
			{
				depended = save(profile, ModuleProperties.NormalModule);
				moduleId = save(profile, ModuleProperties.Used, depended);
				// SaveInfo stores the profile's info bytes, which LoadInfo returns after
				// reopening.
				profile.SaveInfo(new byte[] { 1, 2, 3 });
			}

			using (Profile profile = new Profile(path, Profile.Access.Read))
			{
				ModuleInfo info = profile.Query(moduleId);
				Assert.Equal(relation, info.RelationId);
				Assert.Equal(ModuleProperties.Used, info.Properties);
				Assert.Equal(moduleId.ToByteArray(), profile.Load(info));
				Assert.Equal(2, profile.QueryByRelationId(relation).Length);
				// An unknown relation or module id gives null, not an empty result.
				Assert.Null(profile.QueryByRelationId(Guid.NewGuid()));
				Assert.Null(profile.Query(Guid.NewGuid()));
				Assert.Equal(new byte[] { 1, 2, 3 }, profile.LoadInfo());
				// A profile opened for reading refuses Save; ThrowsAny also accepts a derived
				// exception type.
				Assert.ThrowsAny<NotSupportedException>(() => save(profile, ModuleProperties.NormalModule));
			}
			// The dependency table written by Save records that moduleId depends on depended.
			using (DependencyTable dependencies = new DependencyTable(Path.Combine(path, "dep.tbl"), PageOperator.Mode.Read, PageOperator.Access.Read, PageOperator.Share.Read))
			{
				Assert.Equal(new[] { depended }, dependencies.QueryDependonIds(moduleId));
				Assert.True(dependencies.IsDepended(depended));
			}
			// A missing folder cannot be opened for reading.
			Assert.Throws<ArgumentException>(() => new Profile(Path.Combine(folder.Path, "missing"), Profile.Access.Read));
		}
	}

	[Fact]
	public void RemoveDeletesTheModuleAndItsFileWithTheUsedModulesNoOtherNeeds()
	{
		using (TempFolder folder = new TempFolder())
		using (Profile profile = new Profile(Path.Combine(folder.Path, "profile"), Profile.Access.ReadWrite))
		{
			Guid used = save(profile, ModuleProperties.Used);
			Guid moduleId = save(profile, ModuleProperties.NormalModule, used);
			string file = Path.Combine(profile.BasePath, profile.Query(moduleId).FilePath);

			// A used module that another module still depends on survives Remove.
			profile.Remove(used);
			Assert.NotNull(profile.Query(used));

			// Removing the dependent module also removes the used module it alone needed, and
			// deletes its own file.
			profile.Remove(moduleId);

			Assert.Null(profile.Query(moduleId));
			Assert.Null(profile.Query(used));
			Assert.False(File.Exists(file));
			// No module with the shared relation is left, so the query yields null.
			Assert.Null(profile.QueryByRelationId(relation));
		}
	}

	[Fact]
	public void PendingRemovalsAreDoneOnFlushWithTheUsedModulesNoOtherNeeds()
	{
		using (TempFolder folder = new TempFolder())
		using (Profile profile = new Profile(Path.Combine(folder.Path, "profile"), Profile.Access.ReadWrite, null, false, true))
		{
			Guid used = save(profile, ModuleProperties.Used);
			Guid unused = save(profile, ModuleProperties.NormalModule);
			Guid usedByOther = save(profile, ModuleProperties.Used);
			Guid other = save(profile, ModuleProperties.NormalModule, usedByOther);
			// The module depends on a used module, on a normal one, and on a used module that
			// other also needs.
			Guid moduleId = save(profile, ModuleProperties.NormalModule, used, unused, usedByOther);

			profile.Remove(moduleId);
			Assert.NotNull(profile.Query(moduleId));

			// Flush removes the module and used; unused stays because it is not flagged Used, and
			// usedByOther stays because other still depends on it.
			profile.Flush();

			Assert.Null(profile.Query(moduleId));
			Assert.Null(profile.Query(used));
			Assert.NotNull(profile.Query(unused));
			Assert.NotNull(profile.Query(usedByOther));
			Assert.NotNull(profile.Query(other));
		}
	}

	[Fact]
	public void AFlushRemovesWhatADependentProfileNoLongerUses()
	{
		using (TempFolder folder = new TempFolder())
		using (Profile parent = new Profile(Path.Combine(folder.Path, "parent"), Profile.Access.ReadWrite))
		{
			Guid used = save(parent, ModuleProperties.Used);
			Guid moduleId;
			// Passing parent in the list registers the child in parent.DependentProfiles.
			using (Profile child = new Profile(Path.Combine(folder.Path, "child"), Profile.Access.ReadWrite, new[] { parent }, false, true))
			{
				Assert.Equal(new[] { child }, parent.DependentProfiles);
				moduleId = save(child, ModuleProperties.NormalModule, used);

				child.Remove(moduleId);
				child.Flush();

				Assert.Null(child.Query(moduleId));
			}
			// By the time the child is disposed, the parent's used module is gone and the child is
			// no longer listed.
			Assert.Null(parent.Query(used));
			Assert.Empty(parent.DependentProfiles);
		}
	}

	[Fact]
	public void OpeningForWritingCompletesAnInterruptedRemoval()
	{
		using (TempFolder folder = new TempFolder())
		{
			string path = Path.Combine(folder.Path, "profile");
			Guid moduleId;
			using (Profile profile = new Profile(path, Profile.Access.ReadWrite))
			{
				moduleId = save(profile, ModuleProperties.NormalModule);
			}
			// The log is written after the profile is closed, so the next opening finds the
			// removal unfinished.
			interruptRemoval(path, moduleId);

			// Opening for reading leaves the unfinished removal alone; only opening for writing
			// completes it.
			using (Profile profile = new Profile(path, Profile.Access.Read))
			{
				Assert.NotNull(profile.Query(moduleId));
			}
			using (Profile profile = new Profile(path, Profile.Access.ReadWrite))
			{
				Assert.Null(profile.Query(moduleId));
			}
			// After completion the log is emptied, not deleted.
			Assert.Equal(0, new FileInfo(Path.Combine(path, "ope.log")).Length);
		}
	}

	[Fact]
	public void InspectLibraryCorruptionCompletesTheRemovalsOfEveryProfile()
	{
		using (TempFolder folder = new TempFolder())
		{
			string[] paths = {
				Path.Combine(folder.Path, "lib", "$00000002", Guid.NewGuid().ToString("B")),
				Path.Combine(folder.Path, "lib", "$00000004", Guid.NewGuid().ToString("B")) };
			Guid[] moduleIds = new Guid[paths.Length];
			for (int i = 0; i < paths.Length; i++)
			{
				using (Profile profile = new Profile(paths[i], Profile.Access.ReadWrite))
				{
					moduleIds[i] = save(profile, ModuleProperties.NormalModule);
				}
				interruptRemoval(paths[i], moduleIds[i]);
			}

			// One inspection completes the interrupted removals of every profile folder under lib.
			new LibraryInspector(folder.Path).InspectLibraryCorruption();

			for (int i = 0; i < paths.Length; i++)
			{
				using (Profile profile = new Profile(paths[i], Profile.Access.Read))
				{
					Assert.Null(profile.Query(moduleIds[i]));
				}
			}

			// A folder under lib with no profile files in it makes the inspection fail.
			Directory.CreateDirectory(Path.Combine(folder.Path, "lib", "$00000003", "{unreadable}"));
			Assert.Throws<FileNotFoundException>(() => new LibraryInspector(folder.Path).InspectLibraryCorruption());
		}
	}

	[Fact]
	public void LibraryInspectorNeedsARootWithALibrary()
	{
		using (TempFolder folder = new TempFolder())
		{
			// Null gives ArgumentNullException; an empty path, a missing folder or a folder
			// without a lib folder give ArgumentException.
			Assert.Throws<ArgumentNullException>(() => new LibraryInspector(null));
			Assert.Throws<ArgumentException>(() => new LibraryInspector(""));
			Assert.Throws<ArgumentException>(() => new LibraryInspector(Path.Combine(folder.Path, "missing")));
			Assert.Throws<ArgumentException>(() => new LibraryInspector(folder.Path));
		}
	}
}
