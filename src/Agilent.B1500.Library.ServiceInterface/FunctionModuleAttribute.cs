using System;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies the categories of a function module class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class FunctionModuleAttribute : Attribute
	{
		private ModuleCategory codeModuleCategory;
		private ModuleCategory dataModuleCategory;
		private ProfileCategory defaultDataProfileCategory;

		/// <param name="code">The module category class of the code module.</param>
		/// <param name="data">The module category class of its data modules.</param>
		/// <param name="profile">The profile category class where its data modules are created.</param>
		public FunctionModuleAttribute(Type code, Type data, Type profile)
		{
			this.codeModuleCategory = (ModuleCategory)Activator.CreateInstance(code);
			this.dataModuleCategory = (ModuleCategory)Activator.CreateInstance(data);
			this.defaultDataProfileCategory = (ProfileCategory)Activator.CreateInstance(profile);
		}

		public ModuleCategory CodeModuleCategory
		{
			get { return this.codeModuleCategory; }
		}

		public ModuleCategory DataModuleCategory
		{
			get { return this.dataModuleCategory; }
		}

		public ProfileCategory DefaultDataProfileCategory
		{
			get { return this.defaultDataProfileCategory; }
		}
	}
}
