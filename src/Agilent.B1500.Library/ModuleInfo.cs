/*
 * Holds one module record of a module table: five values fixed at construction, plus the
 * properties flags, which alone can be changed afterwards.
 */
using System;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Specifies a module of a profile of A.02.
	/// </summary>
	public class ModuleInfo
	{
		private Guid moduleId;
		private Guid relationId;
		private ModuleProperties properties;
		private int moduleType;
		private int categoryType;
		private string filePath;

		/// <param name="filePath">The path of the module file, relative to the profile.</param>
		public ModuleInfo(Guid moduleId, Guid relationId, ModuleProperties properties, int moduleType, int categoryType, string filePath)
		{
			this.moduleId = moduleId;
			this.relationId = relationId;
			this.properties = properties;
			this.moduleType = moduleType;
			this.categoryType = categoryType;
			this.filePath = filePath;
		}

		public Guid ModuleId
		{
			get { return moduleId; }
		}

		public Guid RelationId
		{
			get { return relationId; }
		}

		public ModuleProperties Properties
		{
			get { return properties; }
			// ModuleTable stores and returns copies, so changing the flags here changes the table
			// only once the info is passed back to Update.
			set { properties = value; }
		}

		public int ModuleType
		{
			get { return moduleType; }
		}

		public int CategoryType
		{
			get { return categoryType; }
		}

		public string FilePath
		{
			get { return filePath; }
		}
	}
}
