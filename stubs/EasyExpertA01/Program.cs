// Stand-in for EasyEXPERT A.01, the program that wrote the A.01 databases that LibMigr converts,
// which this machine does not have. It writes a sample A.01 database (see SampleDatabase.cs)
// through LibMigr's own A.01 classes.
using System;
using Agilent.B1500.Library.Migration;

namespace EasyExpertA01
{
	public class Program
	{
		private static int Main(string[] args)
		{
			ArgumentList argList = new ArgumentList(args);
			string folder = argList.GetArgValue("DIRPATH");
			if (folder.Length == 0)
			{
				Console.WriteLine("USAGE: EasyExpertA01 /DIRPATH:PATH [/KEEPBIN]");
				Console.WriteLine("   Writes a sample EasyEXPERT A.01 database into PATH.");
				Console.WriteLine("   The binary directory is recorded at " + SampleDatabase.ServicePath + ",");
				Console.WriteLine("   or with /KEEPBIN in this program's folder, so that LibMigr runs on it without /F.");
				return 1;
			}

			SampleDatabase database = SampleDatabase.Write(folder, argList.Contains("KEEPBIN"));
			Console.WriteLine("Machine profile {0:B}, common profile {1:B}", database.MachineProfile, database.CommonProfile);
			for (int i = 0; i < database.PrivateProfiles.Length; i++)
			{
				Console.WriteLine("Private profile {0:B} of '{1}'", database.PrivateProfiles[i], SampleDatabase.UserNames[i]);
			}
			return 0;
		}
	}
}
