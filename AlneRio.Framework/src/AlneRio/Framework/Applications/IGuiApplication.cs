namespace AlneRio.Framework.Applications
{
	/// <summary>
	/// <para>
	/// IGuiApplication objects are instantiated by the test runners
	/// to try and find a particular GUI application.
	/// </para>
	/// </summary>
	public interface IGuiApplication{
		/// <summary>
		/// Called to request that the object finds the location of the exe.
		/// </summary>
		/// <param name="assemblyFile">Assembly file associated currently being tested</param>
		/// <param name="is32Bit">True if a 32 bit exe required</param>
		/// <returns>Path to exe, null if not found</returns>
		string FindApplication(string assemblyFile, bool is32Bit);
	}
}
