namespace LordeVan.XStream.Library.Processing
{
	/// <summary>
	/// This interface defines what functions are required to be provided by classes wherein these methods are used.  
	/// it allows for various types of plugins to leverage these methods if they need to be used, but is not required 
	/// to be implemented in order to process exports.  It also allows for plugins that perform different types of processing besides 
	/// directly processing files.
	/// </summary>
	public interface IStartupShutdown
	{
		/// <summary>
		/// This function is called to provide a matching exporting configuration to a plugin.
		/// </summary>
		/// <param name="parameters">Parameters passed to the plugin regarding the startup configuration.</param>
		/// <returns>A bool indicating whether or not the startup was successful.</returns>
		bool Startup(object[] parameters);
		/// <summary>
		/// This function is called if the XStream application is shutting down, the plugin weill have a chance to perform
		/// any type of cleanup if needed at that point.
		/// </summary>
		/// <returns>A bool indicating whether the shutdown was successful.</returns>
		bool Shutdown();
	}
}
