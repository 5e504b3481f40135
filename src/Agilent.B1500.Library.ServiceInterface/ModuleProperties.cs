using System;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies the properties of a module.
	/// </summary>
	[Flags]
	public enum ModuleProperties : int
	{
		Empty			= 0,
		NormalModule	= 0,
		PermanentModule	= 0x0001,
		CompositeModule	= 0x0002,
		OverrideModule	= 0x0004,
		DeleteModule	= 0x0008,
		DeletedModule	= 0x0010,
		ChangedModule	= 0x0020,

		/// <summary>A directory: a composite module that is rewritten in place.</summary>
		Composite		= CompositeModule | OverrideModule,
		/// <summary>A module whose file is deleted by a clean-up.</summary>
		Remove			= DeletedModule,

		// Properties of a module in a profile of A.02.
		Registered		= 0x0100,
		Referenced		= 0x0200,
		Used			= 0x0400,
		Removed			= 0x0800
	}
}
