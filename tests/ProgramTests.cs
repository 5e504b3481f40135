/*
 * Runs LibMigr.dll in a child dotnet process and checks its command-line handling: help, a missing
 * or empty /DIRPATH, and folders that hold no database. Run returns the exit code and both output
 * streams, and MigrationTests uses it as well.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// The program's own jobs, through Migration.Main as the program runs it: LibMigr.dll started by dotnet
// from the test's output folder, which also holds Service/dir and kernel32.dll.so.
public class ProgramTests
{
	public class Result
	{
		public int ExitCode;
		public string Output;
		public string Error;
	}

	public static Result Run(params string[] args)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet");
		// ArgumentList passes each argument separately, so paths need no quoting.
		start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "LibMigr.dll"));
		foreach (string arg in args)
		{
			start.ArgumentList.Add(arg);
		}
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		using (Process process = Process.Start(start))
		{
			Result result = new Result();
			// Standard error is read asynchronously while standard output is read to its end, so a
			// full pipe buffer on either stream cannot block the child.
			System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
			result.Output = process.StandardOutput.ReadToEnd();
			result.Error = error.Result;
			// WaitForExit comes after both streams are drained and before ExitCode is read.
			process.WaitForExit();
			result.ExitCode = process.ExitCode;
			return result;
		}
	}

	[Fact]
	public void HelpPrintsTheUsageAndExitsZero()
	{
		Result result = Run("/?");

		Assert.Equal(0, result.ExitCode);
		Assert.Contains("LibMigr.exe /DIRPATH:PATH  [/F]", result.Output);
	}

	[Theory]
	[InlineData(null)]
	[InlineData("/F")]
	public void WithoutDirPathPrintsTheUsageAndExitsOne(string arg)
	{
		// Null stands for no arguments at all; /F alone still lacks /DIRPATH.
		Result result = arg == null ? Run() : Run(arg);

		Assert.Equal(1, result.ExitCode);
		Assert.Contains("LibMigr.exe /DIRPATH:PATH  [/F]", result.Output);
	}

	[Fact]
	public void AnEmptyDirPathWritesTheExceptionAndExitsOne()
	{
		Result result = Run("/DIRPATH:");

		Assert.Equal(1, result.ExitCode);
		Assert.Contains("System.ArgumentException", result.Error);
	}

	[Fact]
	public void AFolderThatIsNoA01DatabaseIsLeftAlone()
	{
		using (TempFolder folder = new TempFolder())
		{
			string missing = Path.Combine(folder.Path, "missing");

			// An empty folder and a missing one both exit 0, and nothing is created in the folder.
			Assert.Equal(0, Run("/DIRPATH:" + folder.Path).ExitCode);
			Assert.Equal(0, Run("/DIRPATH:" + missing).ExitCode);
			Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
		}
	}
}
