namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the setter method for a module entity interface.
	/// </summary>
    public interface IModuleLoadable
    {
		#region PROPERTY

		/// <summary>
		/// Sets the module entitiy of this module.
		/// </summary>
		/// <value>The entity or path name.</value>
        IModuleEntity ModuleEntity { set; }

		#endregion
	}
}
