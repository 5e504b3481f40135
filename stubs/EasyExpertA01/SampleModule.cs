// Part of the stand-in for EasyEXPERT A.01 (see Program.cs): the data module type that its sample databases hold.
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Agilent.B1500.Library;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;

namespace EasyExpertA01
{
	/// <summary>
	/// A data module holding a text; saved as XML by its module entity.
	/// </summary>
	[FunctionModule(typeof(CodeModule), typeof(SampleModule.SampleData), typeof(PrivateProfile))]
	[Guid("45030BAE-F9D2-433F-BEAD-C308CEA902C1")]
	public class SampleModule : IFunctionModule, IModuleLoadable
	{
		private IModuleEntity moduleEntity = null;

		public string Text = null;

		[XmlIgnore]
		public Guid ModuleId
		{
			get { return moduleEntity != null ? moduleEntity.ModuleId : Guid.Empty; }
		}

		[XmlIgnore]
		public IModuleEntity ModuleEntity
		{
			set { moduleEntity = value; }
		}

		/// <summary>
		/// Saves the module through the entity that created it.
		/// </summary>
		/// <param name="dependencies">The modules that it depends on, or null.</param>
		public void Save(GuidCollection dependencies)
		{
			moduleEntity.Save(this, dependencies);
		}

		/// <summary>
		/// The category of sample modules.
		/// </summary>
		public class SampleData : DataModule
		{
		}
	}
}
