using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
	/// <summary>
	/// The data module that records a workspace in the machine profile; saved as XML by its module entity.
	/// </summary>
	public class WorkspaceModule : IFunctionModule, IModuleLoadable, IDisposable
	{
		private IModuleEntity moduleEntity = null;
		private WorkspaceInfo information = null;

		/// <summary>
		/// Creates a workspace module from the image of its file.
		/// </summary>
		public static WorkspaceModule CreateModuleInstance(byte[] image)
		{
			using (MemoryStream stream = new MemoryStream(image))
			{
				return (WorkspaceModule)new XmlSerializer(typeof(WorkspaceModule)).Deserialize(stream);
			}
		}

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

		public WorkspaceInfo Information
		{
			get { return information; }
			set { information = value; }
		}

		public void Dispose()
		{
			moduleEntity = null;
			information = null;
		}

		/// <summary>
		/// The category of workspace modules.
		/// </summary>
		public class WorkspaceData : DataModule
		{
		}
	}
}
