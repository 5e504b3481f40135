using System;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// The exception that is thrown when a module is deleted or cannot be found.
	/// </summary>
	public class ModuleInaccessibleException : ApplicationException
	{
		public ModuleInaccessibleException()
			: base("The module is not accessible.")
		{
		}
	}
}
