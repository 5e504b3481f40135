using System;
using System.IO;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using EasyExpertA01;

/// <summary>
/// An A.01 directory tree in a temporary folder, with the stand-in's assembly registered in its binary directory
/// as the code module of the sample modules.
/// </summary>
public class LibraryTree : IDisposable
{
	public readonly TempFolder Folder = new TempFolder();
	public readonly RootDirectory Root;
	public readonly ProfilesetDirectory Profileset;
	public readonly ModuleDirectory Binary;
	public readonly Guid CodeId = Guid.NewGuid();

	public LibraryTree()
	{
		// StartInstance is given the path of a "dir" file inside the temporary folder, so deleting
		// the folder removes the whole tree.
		Root = RootDirectory.StartInstance(Path.Combine(Folder.Path, "dir"));
		// Indexing [0] throws if the new tree has no profileset directory.
		Profileset = (ProfilesetDirectory)Root.GetDirectories(typeof(ProfilesetDirectory))[0];
		Binary = Root.GetDirectories(typeof(BinaryDirectory))[0];
		CodeModule code = new CodeModule();
		// NewEntity's descriptors name CodeId as their relation, so this registration must come
		// before any entity is created. The relation is typeof(SampleModule).GUID.
		Binary.ModuleControl.AddModule(new ModuleDescriptor(CodeId, code.ModuleType, code.CategoryType,
			String.Empty, "EasyExpertA01.dll", typeof(SampleModule).GUID, Guid.Empty, ModuleProperties.NormalModule));
	}

	/// <summary>
	/// Creates a profile and returns its generic directory of sample modules.
	/// </summary>
	public ModuleDirectory CreateGeneric(ProfileCategory category)
	{
		// Takes the first directory of the new profile that matches the kind of SampleData.
		return Profileset.GetDirectory(Profileset.CreateProfile(category)).GetDirectories(new SampleModule.SampleData())[0];
	}

	/// <summary>
	/// Returns the entity of a new sample module in a generic directory, which finds its categories through the code module.
	/// </summary>
	public ModuleEntity NewEntity(ModuleDirectory generic)
	{
		SampleModule.SampleData data = new SampleModule.SampleData();
		// The id is Guid.Empty, so the module gets its identifier on its first Save.
		return new ModuleEntity(new ModuleDescriptor(Guid.Empty, data.ModuleType, data.CategoryType,
			String.Empty, String.Empty, CodeId, Guid.Empty, ModuleProperties.NormalModule), generic);
	}

	/// <summary>
	/// Saves a new sample module that depends on the specified modules; returns its identifier.
	/// </summary>
	public Guid SaveNew(ModuleDirectory generic, params Guid[] dependencies)
	{
		ModuleEntity entity = NewEntity(generic);
		SampleModule module = (SampleModule)entity.CreateInstance();
		module.Text = "text";
		entity.Save(module, Ids(dependencies));
		return entity.ModuleId;
	}

	/// <summary>
	/// With no arguments this returns an empty collection, not null.
	/// </summary>
	public static Agilent.B1500.Library.GuidCollection Ids(params Guid[] ids)
	{
		Agilent.B1500.Library.GuidCollection collection = new Agilent.B1500.Library.GuidCollection();
		foreach (Guid id in ids)
		{
			collection.Add(id);
		}
		return collection;
	}

	public void Dispose()
	{
		// Root works inside the folder, so it is disposed before the folder is deleted.
		Root.Dispose();
		Folder.Dispose();
	}
}
