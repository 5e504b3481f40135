using System.Runtime.InteropServices;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the directory of the program's code modules.
	/// </summary>
	[Guid("0884528F-09E5-4613-B4E4-48D09E31D22E")]
	public class BinaryDirectory : ModuleDirectory
	{
		public BinaryDirectory()
		{
			this.ModuleCategories.Add(new CodeModule());
		}
	}
}
