using System;
using System.IO;
using Xunit;

// The tests write databases beside each other's binary directory files in the output folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A new folder under the temporary folder, deleted on Dispose.
/// </summary>
public class TempFolder : IDisposable
{
	/// <summary>
	/// The random suffix keeps folders from separate tests and leftover runs apart.
	/// </summary>
	public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "libmigr-" + Guid.NewGuid().ToString("N"));

	public TempFolder()
	{
		Directory.CreateDirectory(Path);
	}

	public void Dispose()
	{
		// The delete is recursive, so everything written inside goes with the folder.
		Directory.Delete(Path, true);
	}
}
