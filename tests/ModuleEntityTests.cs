/*
 * Exercises ModuleEntity on modules in a LibraryTree fixture: saving new versions, setting
 * properties, removal with its dependency rules, moving and copying between profiles, and creating
 * data modules from a function module in the binary directory. Each test makes generic directories
 * with CreateGeneric, builds entities over descriptors, and reads results back through
 * ModuleControl descriptors, DependencyControl and the .xml files named after module ids.
 * tree.SaveNew saves a fresh module that depends on the ids passed to it and returns its id, which
 * lets a test make a version needed by another module. The removal mask groups the three flags
 * that removal sets, so one comparison shows how far a module has been removed.
 */
using System;
using System.IO;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using EasyExpertA01;
using Xunit;

// ModuleEntity on sample modules in a profile's generic directory, and function modules found through the binary directory.
public class ModuleEntityTests
{
	/// <summary>
	/// A module that no other module needs gets all three flags once replaced or removed; one still
	/// needed gets only some of them.
	/// </summary>
	private const ModuleProperties removal = ModuleProperties.ChangedModule | ModuleProperties.DeleteModule | ModuleProperties.DeletedModule;

	/// <summary>
	/// Module files are named by the module id in braced form, with an .xml extension, directly in
	/// the directory's folder.
	/// </summary>
	private static string fileOf(ModuleDirectory generic, Guid moduleId)
	{
		return Path.Combine(generic.FullPath, moduleId.ToString("B") + ".xml");
	}

	[Fact]
	public void SaveWritesANewVersionAndCleanupDeletesTheFormer()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleEntity entity = tree.NewEntity(generic);
			SampleModule module = (SampleModule)entity.CreateInstance();
			// A fresh instance has no id; the first Save assigns one and writes the file.
			Assert.Equal(Guid.Empty, module.ModuleId);

			module.Text = "one";
			entity.Save(module);
			Guid first = entity.ModuleId;
			Assert.True(File.Exists(fileOf(generic, first)));

			module.Text = "two";
			// A plain Save writes a new version under a new id; the new descriptor's OriginalId
			// points back to the former one.
			entity.Save(module);
			Guid second = entity.ModuleId;
			Assert.NotEqual(first, second);
			Assert.True(File.Exists(fileOf(generic, second)));
			Assert.Equal(first, generic.ModuleControl.GetModule(second).OriginalId);
			// Nothing depends on the former version, so it is marked changed, to delete and
			// deleted all at once.
			Assert.Equal(removal, generic.ModuleControl.GetModule(first).Properties & removal);

			// With the third argument true, Save overwrites the current version in place: the id
			// stays, and no third file appears.
			entity.Save(module, null, true);
			Assert.Equal(second, entity.ModuleId);
			Assert.Equal(2, Directory.GetFiles(generic.FullPath, "*.xml").Length);

			// Cleanup deletes both the file and the descriptor of the version marked deleted, and
			// keeps the current one.
			generic.Cleanup();
			Assert.False(File.Exists(fileOf(generic, first)));
			Assert.Null(generic.ModuleControl.GetModule(first));
			Assert.True(File.Exists(fileOf(generic, second)));
		}
	}

	[Fact]
	public void SaveKeepsTheFormerVersionThatAModuleDependsOn()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleEntity entity = tree.NewEntity(generic);
			SampleModule module = (SampleModule)entity.CreateInstance();
			entity.Save(module);
			Guid first = entity.ModuleId;
			// Makes another module depend on the first version before it is replaced.
			tree.SaveNew(generic, first);

			entity.Save(module);

			// Because a module still depends on it, the replaced version is only marked changed,
			// not for deletion.
			Assert.Equal(ModuleProperties.ChangedModule, generic.ModuleControl.GetModule(first).Properties & removal);
		}
	}

	[Fact]
	public void PropertiesAreSetResetAndSavedInTheDescriptor()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleEntity entity = tree.NewEntity(generic);
			entity.Save(entity.CreateInstance());

			// Of the three flags set, only PermanentModule is held in the saved descriptor.
			entity.SetProperty(ModuleProperties.PermanentModule | ModuleProperties.CompositeModule | ModuleProperties.DeletedModule);
			entity.SaveDescriptor();
			Assert.Equal(ModuleProperties.PermanentModule, generic.ModuleControl.GetModule(entity.ModuleId).Properties);
			// A permanent module cannot be removed.
			Assert.Throws<InvalidOperationException>(() => entity.Remove());

			entity.ResetProperty(ModuleProperties.PermanentModule);
			entity.SaveDescriptor();
			// Resetting PermanentModule leaves no flag, which reads as NormalModule.
			Assert.Equal(ModuleProperties.NormalModule, generic.ModuleControl.GetModule(entity.ModuleId).Properties);
		}
	}

	[Fact]
	public void RemoveMarksTheModuleAndTheChangedModulesItDependedOn()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleEntity changed = tree.NewEntity(generic);
			SampleModule module = (SampleModule)changed.CreateInstance();
			changed.Save(module);
			Guid former = changed.ModuleId;
			Guid normal = tree.SaveNew(generic);
			// The entity depends on both the first version of changed and on normal.
			ModuleEntity entity = new ModuleEntity(generic.ModuleControl.GetModule(tree.SaveNew(generic, former, normal)), generic);
			// Replacing changed leaves its former version marked changed, since the entity still
			// depends on it.
			changed.Save(module);

			// A module that another depends on is only marked for deletion.
			ModuleEntity depended = new ModuleEntity(generic.ModuleControl.GetModule(normal), generic);
			// Normal is still needed by the entity, so this Remove only marks it to delete.
			depended.Remove();
			Assert.Equal(ModuleProperties.DeleteModule, generic.ModuleControl.GetModule(normal).Properties & removal);

			// Removing the entity releases what it depended on: the former version of changed is
			// removed fully, and normal now gets DeletedModule as well.
			entity.Remove();

			Assert.True(entity.IsDeleted);
			Assert.Equal(removal, generic.ModuleControl.GetModule(former).Properties & removal);
			Assert.Equal(ModuleProperties.DeleteModule | ModuleProperties.DeletedModule, generic.ModuleControl.GetModule(normal).Properties & removal);
			// The current version of changed is untouched by the removal.
			Assert.Equal(ModuleProperties.NormalModule, generic.ModuleControl.GetModule(changed.ModuleId).Properties);
		}
	}

	[Fact]
	public void MoveToPutsTheModuleIntoAnotherProfile()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleDirectory common = tree.CreateGeneric(new CommonProfile());
			ModuleEntity entity = tree.NewEntity(generic);
			entity.Save(entity.CreateInstance());
			Guid moduleId = entity.ModuleId;

			// The target directory is picked by profile category; the module keeps its id, and its
			// file and descriptor leave the private profile.
			entity.MoveTo(new CommonProfile());

			Assert.False(File.Exists(fileOf(generic, moduleId)));
			Assert.Null(generic.ModuleControl.GetModule(moduleId));
			Assert.True(File.Exists(fileOf(common, moduleId)));
			Assert.NotNull(common.ModuleControl.GetModule(moduleId));
		}
	}

	[Fact]
	public void CopyToCopiesIntoAnotherTreeWithWhatItDependsOn()
	{
		using (LibraryTree tree = new LibraryTree())
		using (LibraryTree other = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			ModuleDirectory target = other.CreateGeneric(new PrivateProfile());
			Guid depended = tree.SaveNew(generic);
			ModuleEntity entity = new ModuleEntity(generic.ModuleControl.GetModule(tree.SaveNew(generic, depended)), generic);

			// Copying into the tree the module already lives in is refused.
			Assert.Throws<ArgumentException>(() => entity.CopyTo(tree.Root, true));
			// With true the module it depends on is copied too, along with the dependency record.
			entity.CopyTo(other.Root, true);

			Assert.True(File.Exists(fileOf(target, entity.ModuleId)));
			Assert.True(File.Exists(fileOf(target, depended)));
			Assert.NotNull(target.ModuleControl.GetModule(depended));
			Assert.Equal(new[] { depended }, toArray(target.DependencyControl.GetDependedModules(entity.ModuleId)));

			ModuleDescriptor lone = generic.ModuleControl.GetModule(tree.SaveNew(generic));
			// A file already at the target path makes the copy fail, and no descriptor is added to
			// the target.
			File.WriteAllText(fileOf(target, lone.ModuleId), "stale");
			Assert.Throws<InvalidOperationException>(() => new ModuleEntity(lone, generic).CopyTo(other.Root));
			Assert.Null(target.ModuleControl.GetModule(lone.ModuleId));
		}
	}

	[Fact]
	public void ACodeModuleCreatesItsDataModuleInTheProfileOfItsAttribute()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory common = tree.CreateGeneric(new CommonProfile());
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			// Entity over the function module registered under tree.CodeId in the binary
			// directory.
			ModuleEntity code = new ModuleEntity(tree.Binary.ModuleControl.GetModule(tree.CodeId), tree.Binary);

			SampleModule module = (SampleModule)code.CreateInstance();
			// The data module is created in the private profile's generic directory, with the code
			// module's id as its relation, and nothing is written to the common one.
			module.Save(null);

			Assert.True(File.Exists(fileOf(generic, module.ModuleId)));
			Assert.Equal(tree.CodeId, generic.ModuleControl.GetModule(module.ModuleId).RelationId);
			Assert.Empty(common.ModuleControl.GetModules());
		}
	}

	[Fact]
	public void AModuleWithoutItsFunctionModuleIsRefused()
	{
		using (LibraryTree tree = new LibraryTree())
		{
			ModuleDirectory generic = tree.CreateGeneric(new PrivateProfile());
			CodeModule code = new CodeModule();
			// A function module descriptor whose identifiers match no loadable module type;
			// building an entity over it throws ModuleInaccessibleException.
			ModuleDescriptor unknownType = new ModuleDescriptor(Guid.NewGuid(), code.ModuleType, code.CategoryType,
				String.Empty, "EasyExpertA01.dll", Guid.NewGuid(), Guid.Empty, ModuleProperties.NormalModule);
			tree.Binary.ModuleControl.AddModule(unknownType);
			SampleModule.SampleData data = new SampleModule.SampleData();
			// A data module descriptor whose identifiers lead to no registered function module; an
			// entity over it is refused with ArgumentException.
			ModuleDescriptor unknownCode = new ModuleDescriptor(Guid.Empty, data.ModuleType, data.CategoryType,
				String.Empty, String.Empty, Guid.NewGuid(), Guid.Empty, ModuleProperties.NormalModule);

			Assert.Throws<ModuleInaccessibleException>(() => new ModuleEntity(unknownType, tree.Binary));
			Assert.Throws<ArgumentException>(() => new ModuleEntity(unknownCode, generic));
		}
	}

	private static Guid[] toArray(Agilent.B1500.Library.GuidCollection ids)
	{
		// Copies the collection into an array so that Assert.Equal compares the ids element by
		// element.
		Guid[] result = new Guid[ids.Count];
		ids.CopyTo(result);
		return result;
	}
}
