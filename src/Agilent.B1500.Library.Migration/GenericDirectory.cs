using System.Runtime.InteropServices;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the directory of the data modules of one module category in a profile directory.
	/// </summary>
	[Guid("178534C4-57C0-4E7B-8173-968AB93157C8")]
	public class GenericDirectory : ModuleDirectory
	{
	}
}
