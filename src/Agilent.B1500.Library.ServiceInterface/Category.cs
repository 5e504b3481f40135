using System.Text;

namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Provides the type values of module and profile categories.
	/// </summary>
	public class Category
	{
		/// <summary>
		/// Returns a hash of an ASCII string that stays the same in every process, since it is stored in files.
		/// </summary>
		/// <param name="s">An ASCII string, such as a category class name.</param>
		/// <returns>The hash value.</returns>
		public static int HashAsciiString(string s)
		{
			int hash = 0;
			foreach (byte b in Encoding.ASCII.GetBytes(s))
			{
				hash = unchecked(hash * 31 + b);
			}
			return hash;
		}
	}
}
