using System;

namespace Agilent.B1500.Workspace.ServiceInterface
{
	/// <summary>
	/// Describes the workspace of a user: the private profile that holds its data, and its name.
	/// </summary>
	public class WorkspaceInfo
	{
		private Guid moduleId = Guid.Empty;
		private string name = null;

		/// <summary>
		/// Gets or sets the module identifier of the private profile.
		/// </summary>
		public Guid ModuleId
		{
			get { return moduleId; }
			set { moduleId = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
	}
}
