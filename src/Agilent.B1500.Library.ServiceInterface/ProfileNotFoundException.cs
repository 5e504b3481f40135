using System;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// The exception that is thrown when no loaded profile holds the category of a module.
	/// </summary>
	public class ProfileNotFoundException : ApplicationException
	{
		public ProfileNotFoundException()
			: base("No loaded profile holds the module category.")
		{
		}
	}
}
