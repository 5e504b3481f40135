using System.IO;
using Agilent.B1500.Library.Migration;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Maintains the library folder of A.02.
	/// </summary>
	public class LibraryManager
	{
		/// <summary>
		/// Eliminates corruption in the library folder: opens each profile ($PPPPPPPP\{id}) for writing,
		/// which completes a removal that its operation log records, and closes it.
		/// </summary>
		/// <param name="libPath">The library folder.</param>
		public static void PerformShakedown(string libPath)
		{
			foreach (string typePath in Directory.GetDirectories(libPath, "$*"))
			{
				foreach (string profilePath in Directory.GetDirectories(typePath))
				{
					new Profile(profilePath, Profile.Access.ReadWrite).Dispose();
				}
			}
		}
	}
}
