namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Represents the method that will handle the <see cref="ModuleDirectory.DirectoryStateChanged" /> event.
	/// </summary>
    public delegate void DirectoryStateEventHandler (object sender, DirectoryStateEventArgs e);
}
