/*
 * Checks the A.01 directory tree against real files in a temporary folder. The first test covers
 * the root directory file: creating it, reading it back, its backup, and a failed write. The
 * second test covers the life of a profile in the profileset, using LibraryTree for the tree and
 * the sample module's category.
 */
using System;
using System.IO;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using EasyExpertA01;
using Xunit;

// The A.01 directory tree: the root directory file and the profileset's profiles.
public class DirectoryTests
{
	[Fact]
	public void StartInstanceCreatesTheTreeAndReadsItBack()
	{
		using (TempFolder folder = new TempFolder())
		{
			string dirFile = Path.Combine(folder.Path, "dir");
			RootDirectory root = RootDirectory.StartInstance(dirFile);
			Guid binaryId = root.GetDirectories(typeof(BinaryDirectory))[0].ModuleId;
			ModuleDirectory profileset = root.GetDirectories(typeof(ProfilesetDirectory))[0];
			Guid profilesetId = profileset.ModuleId;
			// StartInstance has already written the profileset's own "dir" under "lib" before the
			// root is saved.
			Assert.True(File.Exists(Path.Combine(folder.Path, "lib", "dir")));
			root.Save();
			root.Dispose();
			byte[] saved = File.ReadAllBytes(dirFile);

			root = RootDirectory.StartInstance(dirFile);
			Assert.Equal(binaryId, root.GetDirectories(typeof(BinaryDirectory))[0].ModuleId);
			Assert.Equal(profilesetId, root.GetDirectories(typeof(ProfilesetDirectory))[0].ModuleId);
			Assert.Equal(Path.Combine(folder.Path, "lib"), root.GetDirectories(typeof(ProfilesetDirectory))[0].FullPath);
			root.Save();
			root.Dispose();

			// The second save leaves the first save's bytes as "dir.bak", so the backup holds the
			// former file and not the new one.
			Assert.Equal(saved, File.ReadAllBytes(Path.Combine(folder.Path, "dir.bak")));

			// A folder named "dir" blocks the file, so construction must throw and leave no
			// "dir.tmp" behind.
			string blocked = Path.Combine(folder.Path, "blocked");
			Directory.CreateDirectory(Path.Combine(blocked, "dir"));
			Assert.ThrowsAny<Exception>(() => new RootDirectory(Path.Combine(blocked, "dir")));
			Assert.False(File.Exists(Path.Combine(blocked, "dir.tmp")));
		}
	}

	[Fact]
	public void ProfilesAreCreatedLoadedCopiedAndRemoved()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ProfilesetDirectory profileset = tree.Profileset;
			string lib = profileset.FullPath;
			Guid id = profileset.CreateProfile(new PrivateProfile());
			Assert.True(File.Exists(Path.Combine(lib, id.ToString("B"), "dir")));
			ModuleDirectory profile = profileset.GetDirectory(id);
			// The generic directory of a category is made on first request, and later requests
			// return the same object.
			ModuleDirectory generic = profile.GetDirectories(new SampleModule.SampleData())[0];
			Assert.IsType<GenericDirectory>(generic);
			Assert.Same(generic, profile.GetDirectories(new SampleModule.SampleData())[0]);
			// For a profile category, the generic directories come before the profile directory
			// itself.
			Assert.Equal(new[] { generic, profile }, toArray(profileset.GetDirectories(new PrivateProfile())));
			Guid genericId = generic.ModuleId;

			profileset.UnloadProfile(id);
			Assert.Null(profileset.GetDirectory(id));
			string genericFile = Path.Combine(lib, id.ToString("B"), genericId.ToString("B"), "dir");
			// With the generic file moved away, LoadProfile still succeeds, but GetDirectory fails
			// while reading the tree. Restoring the file makes the same generic identifier
			// readable again.
			File.Move(genericFile, genericFile + ".x");
			Assert.Equal(id, profileset.LoadProfile(id));
			Assert.ThrowsAny<IOException>(() => profileset.GetDirectory(id));
			File.Move(genericFile + ".x", genericFile);
			Assert.Equal(genericId, profileset.GetDirectory(id).GetDirectories(new SampleModule.SampleData())[0].ModuleId);
			// A loaded profile cannot be copied, so the result is Guid.Empty.
			Assert.Equal(Guid.Empty, profileset.CopyProfile(id));

			profileset.UnloadProfile(id);
			// The unloaded profile is copied under a new identifier, generic directory files
			// included.
			Guid copy = profileset.CopyProfile(id);
			Assert.True(File.Exists(Path.Combine(lib, copy.ToString("B"), "dir")));
			Assert.True(File.Exists(Path.Combine(lib, copy.ToString("B"), genericId.ToString("B"), "dir")));
			Assert.Equal(copy, profileset.LoadProfile(copy));

			profileset.RemoveProfile(id);
			Assert.False(Directory.Exists(Path.Combine(lib, id.ToString("B"))));
			Assert.False(profileset.ProfilesetControl.Exists(id));
			// A removed profile is gone from disk and from the control, and loading it returns
			// Guid.Empty, while its copy remains.
			Assert.Equal(Guid.Empty, profileset.LoadProfile(id));
			Assert.True(profileset.ProfilesetControl.Exists(copy));
		}
	}

	/// <summary>
	/// Turns the collection into an array so that Assert.Equal can compare the order.
	/// </summary>
	private static ModuleDirectory[] toArray(ModuleDirectory.ModuleDirectoryCollection directories)
	{
		ModuleDirectory[] result = new ModuleDirectory[directories.Count];
		directories.CopyTo(result);
		return result;
	}
}
