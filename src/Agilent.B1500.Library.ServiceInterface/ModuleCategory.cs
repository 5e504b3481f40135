namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies the category of a module: its module type, and a category type that differs by class.
	/// </summary>
	public abstract class ModuleCategory
	{
		/// <summary>
		/// Gets the module type that all the categories of one kind of module share.
		/// </summary>
		public abstract int ModuleType { get; }

		/// <summary>
		/// Gets the category type.
		/// </summary>
		public virtual int CategoryType
		{
			get { return Category.HashAsciiString(this.GetType().FullName); }
		}
	}

	/// <summary>
	/// Specifies the category of a code module: a module that is an assembly.
	/// </summary>
	public class CodeModule : ModuleCategory
	{
		public override int ModuleType
		{
			get { return 1; }
		}
	}

	/// <summary>
	/// Specifies the category of a data module: a module that is saved as a file of its code module's type.
	/// </summary>
	public class DataModule : ModuleCategory
	{
		public override int ModuleType
		{
			get { return 2; }
		}
	}
}
