using System;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies a function module: a module that the library stores under its module identifier.
	/// </summary>
	public interface IFunctionModule
	{
		/// <summary>
		/// Gets the module identifier.
		/// </summary>
		Guid ModuleId { get; }
	}
}
