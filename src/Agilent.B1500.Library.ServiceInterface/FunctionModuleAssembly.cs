using System;
using System.Reflection;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies the assembly file of a code module.
	/// </summary>
	public class FunctionModuleAssembly
	{
		private Assembly assembly;

		/// <param name="file">The full name of the assembly file.</param>
		public FunctionModuleAssembly(string file)
		{
			this.assembly = Assembly.LoadFrom(file);
		}

		/// <summary>
		/// Returns the function module class whose GUID is the specified identifier.
		/// </summary>
		/// <returns>The class; otherwise, null.</returns>
		public Type GetModuleType(Guid moduleId)
		{
			foreach (Type type in this.assembly.GetTypes())
			{
				if (type.GUID == moduleId)
				{
					return type;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the function module attribute of the class whose GUID is the specified identifier.
		/// </summary>
		public FunctionModuleAttribute GetModuleAttribute(Guid moduleId)
		{
			Type type = this.GetModuleType(moduleId);
			if (type == null)
			{
				throw new ModuleInaccessibleException();
			}
			return (FunctionModuleAttribute)Attribute.GetCustomAttribute(type, typeof(FunctionModuleAttribute));
		}
	}
}
