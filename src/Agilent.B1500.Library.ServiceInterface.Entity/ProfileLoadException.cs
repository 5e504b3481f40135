using System;

namespace Agilent.B1500.Library.ServiceInterface.Entity
{
	/// <summary>
	/// The exception that is thrown when a profile cannot be loaded or unloaded.
	/// </summary>
	public class ProfileLoadException : ApplicationException
	{
		public ProfileLoadException()
			: base("The profile cannot be loaded.")
		{
		}

		public ProfileLoadException(Exception innerException)
			: base("The profile cannot be loaded.", innerException)
		{
		}
	}
}
