using System.IO;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Reads and writes whole files.
	/// </summary>
	public class FileOperator
	{
		public static byte[] Load(string path)
		{
			return File.ReadAllBytes(path);
		}

		/// <summary>
		/// Writes a file and flushes it to the disk.
		/// </summary>
		public static void Save(string path, byte[] data)
		{
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				stream.Write(data, 0, data.Length);
				stream.Flush(true);
			}
		}

		/// <summary>
		/// Writes a temporary file and renames it to the file, so that the file is either the former or the new one.
		/// </summary>
		public static void SaveOnRename(string path, byte[] data)
		{
			string tempPath = path + ".tmp";
			Save(tempPath, data);
			File.Move(tempPath, path, true);
		}
	}
}
