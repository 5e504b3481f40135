// Part of the stand-in for EasyEXPERT A.01 (see Program.cs): writes a sample A.01 database
// only through LibMigr's own A.01 classes.
using System;
using System.Collections;
using Agilent.B1500.Library;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Workspace;
using Agilent.B1500.Workspace.ServiceInterface;

namespace EasyExpertA01
{
	/// <summary>
	/// A sample A.01 database: a machine profile with one workspace module per private profile and one data module,
	/// a common profile with one data module, and two private profiles whose second data module depends on the first.
	/// </summary>
	public class SampleDatabase
	{
		/// <summary>Where an EasyEXPERT installation keeps its binary directory file "dir".</summary>
		public const string ServicePath = @"C:\Program Files\Agilent\B1500\EasyEXPERT\Service";

		public static readonly string[] UserNames = { "user1", "user2" };

		public Guid MachineProfile;
		public Guid CommonProfile;
		public Guid[] PrivateProfiles = new Guid[UserNames.Length];

		/// <summary>The data modules (not the workspace modules) of each profile, in the order written.</summary>
		public Hashtable DataModules = new Hashtable();

		/// <summary>
		/// Writes a sample database into a folder.
		/// </summary>
		/// <param name="folder">The folder of the database's "dir" file.</param>
		/// <param name="keepBinaryPath">true to keep the binary directory where RootDirectory records it; false to record it at <see cref="ServicePath" />.</param>
		public static SampleDatabase Write(string folder, bool keepBinaryPath)
		{
			SampleDatabase database = new SampleDatabase();
			RootDirectory root = RootDirectory.StartInstance(System.IO.Path.Combine(System.IO.Path.GetFullPath(folder), "dir"));
			try
			{
				if (!keepBinaryPath)
				{
					ModuleDirectory binary = root.GetDirectories(typeof(BinaryDirectory))[0];
					ModuleDescriptor descriptor = root.ModuleControl.GetModule(binary.ModuleId);
					descriptor.FilePath = ServicePath;
					descriptor.FileName = "dir";
					root.ModuleControl.ChangeModule(descriptor);
				}

				ProfilesetDirectory profileset = (ProfilesetDirectory)root.GetDirectories(typeof(ProfilesetDirectory))[0];

				database.MachineProfile = profileset.CreateProfile(new MachineProfile());
				ModuleDirectory machine = profileset.GetDirectory(database.MachineProfile);
				database.writeDataModules(machine, new MachineProfile(), "machine", 1);

				database.CommonProfile = profileset.CreateProfile(new CommonProfile());
				database.writeDataModules(profileset.GetDirectory(database.CommonProfile), new CommonProfile(), "common", 1);

				for (int i = 0; i < UserNames.Length; i++)
				{
					Guid profileId = profileset.CreateProfile(new PrivateProfile());
					database.PrivateProfiles[i] = profileId;
					database.writeDataModules(profileset.GetDirectory(profileId), new PrivateProfile(), UserNames[i], 2);

					ModuleEntity entity = createEntity(machine, new WorkspaceModule.WorkspaceData(), new MachineProfile(), typeof(WorkspaceModule));
					WorkspaceModule workspace = (WorkspaceModule)entity.CreateInstance();
					workspace.Information = new WorkspaceInfo();
					workspace.Information.ModuleId = profileId;
					workspace.Information.Name = UserNames[i];
					entity.Save(workspace);
					entity.Release();
				}

				root.Save();
			}
			finally
			{
				root.Dispose();
			}
			return database;
		}

		// Writes data modules into a profile; each depends on the one written before it.
		private void writeDataModules(ModuleDirectory profile, ProfileCategory profileCategory, string text, int count)
		{
			Guid[] moduleIds = new Guid[count];
			GuidCollection dependencies = null;
			for (int i = 0; i < count; i++)
			{
				ModuleEntity entity = createEntity(profile, new SampleModule.SampleData(), profileCategory, typeof(SampleModule));
				SampleModule module = (SampleModule)entity.CreateInstance();
				module.Text = text + " " + i;
				module.Save(dependencies);
				entity.Release();
				moduleIds[i] = module.ModuleId;
				dependencies = new GuidCollection();
				dependencies.Add(moduleIds[i]);
			}
			DataModules[profile.ModuleId] = moduleIds;
		}

		// Creates the entity of a new data module in the generic directory of its category in a profile.
		private static ModuleEntity createEntity(ModuleDirectory profile, ModuleCategory dataCategory, ProfileCategory profileCategory, Type moduleType)
		{
			ModuleDirectory directory = profile.GetDirectories(dataCategory)[0];
			ModuleDescriptor descriptor = new ModuleDescriptor(Guid.Empty, dataCategory.ModuleType, dataCategory.CategoryType,
				String.Empty, String.Empty, moduleType.GUID, Guid.Empty, ModuleProperties.NormalModule);
			return new ModuleEntity(descriptor, directory, new CodeModule(), dataCategory, profileCategory, moduleType);
		}
	}
}
