using System;
using System.Linq;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// The ErrorEmailEventHandler is the predefined delegate structure that you need to use to create 
    /// an event handler for the ErrorEmailManager.
    /// </summary>
    /// <param name="ex">The exception object that was thrown.</param>
    public delegate void ErrorEmailEventHandler(Exception ex);
    
    /// <summary>
    /// The IErrorEmailManager interface defines the services provided to the plugin management system
    /// so that it can inject the error email support.  It exists so that the plugin management system is
    /// not required to reference the entire XStreamLib.dll, otherwise a recursive DLL reference would be required.
    /// </summary>
    public interface IErrorEmailManager
    {
        /// <summary>
        /// Registers a plugin with the error email manager as a provider for error email service.  The
        /// plugin must provide an event that fires off the ErrorEmailEventHandler delegate.
        /// </summary>
        /// <param name="plugin">The plugin that will provide error handling services.</param>
        void SetErrorEmailHandler(IManagedErrorEmailPlugin plugin);
        /// <summary>
        /// Removes a plugin from the error email manager as the provider for error email service.  The
        /// plugin is removed from the list of plugins that can provide error handling services.  Does not change
        /// the current provider plugin should the one plugin be the current provider.
        /// </summary>
        /// <param name="plugin">The plugin that will stop providing error handling services.</param>
        void RemoveErrorEmailHandler(IManagedErrorEmailPlugin plugin);
        /// <summary>
        /// Configures the error email manager for the current configuration.  This service is used
        /// so that the framework code when loading an XStream configuration can also load the error email handling settings.  Normally
        /// this method is not used except from within the framework code.
        /// </summary>
        /// <param name="config">The current configuration from XStream.</param>
        void LoadAConfiguration(IXStreamPluginConfiguration config);        
    }

    /// <summary>
    /// The IManagedErrorEmailPlugin interface defines the services that must be provided by a plugin so that it
    /// can act as the provider of error handling services inside the XStream framework.
    /// </summary>
    public interface IManagedErrorEmailPlugin
    {
        /// <summary>
        /// Defines the error email event which uses the ErrorEmailEventHandler delegate.  The plugin must
        /// fire this event with the exception that occurred as its parameter.
        /// </summary>
        event ErrorEmailEventHandler emailError;
        /// <summary>
        /// The configuration settings for the plugin which implements error handling services (IManagedErrorEmailPlugin).
        /// </summary>
        ConfigurationSettings Configuration { get; }
    }
}
