/*
 * Checks that ArgumentList finds keys given with "/" or "-" in any case by default, matches case
 * only when asked, and returns an empty string for a missing key.
 */
using Agilent.B1500.Library.Migration;
using Xunit;

public class ArgumentListTests
{
	[Fact]
	public void KeysAreFoundWithEitherPrefixAndCase()
	{
		ArgumentList argList = new ArgumentList(new[] { "/DirPath:C:\\data", "-f" });

		Assert.Equal("C:\\data", argList.GetArgValue("DIRPATH"));
		Assert.True(argList.Contains("F"));
		Assert.Equal("", argList.GetArgValue("DIRPATH", true));
		Assert.Equal("C:\\data", argList.GetArgValue("DirPath", true));
		Assert.False(argList.Contains("F", true));
		Assert.Equal("", argList.GetArgValue("MISSING"));
	}
}
