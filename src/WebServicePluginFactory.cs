using System;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Factory class for plugins. Save the Plugin type, then create instances
    /// of the plugin using the plugin type.
    /// </summary>
    public class WebServicePluginFactory : PluginFactory
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(WebServicePluginFactory));

        public WebServicePluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface)
            : base(pluginType, instance, updatedWhen, Interface)
        {

        }

        public WebServicePluginFactory(Type pluginType, string instance)
            : base(pluginType, instance)

        {


        }

        /// <summary>
        /// The type cast yields null if ExportPlugin does not implement IXStreamWebServicePlugin,
        /// and UpdateSettings then throws.
        /// </summary>
        public IXStreamWebServicePlugin GetNewPlugin(string xmlConfiguration)
        {
            _log.Debug("Begin WebServicePluginFactory.GetNewPlugin method");

            IXStreamWebServicePlugin import = Activator.CreateInstance(this.ExportPlugin) as IXStreamWebServicePlugin;
            ConfigurationSettings configs = new ConfigurationSettings();
            
            //Hydrate the configuration with the settings from the xml
            configs.LoadSettings(xmlConfiguration);
            //update the settings on the plugin
            import.UpdateSettings(configs);

            // Sets the timeout only for the calling thread, and only queries run on that thread
            // use it. Text that is not a number gives 600 seconds. Without the setting, any
            // earlier override on this thread stays in force.
            if(configs.ContainsKey("SqlQueryTimeout"))
            {
                int timeoutSeconds;
                if (!int.TryParse(configs.GetSetting("SqlQueryTimeout"), out timeoutSeconds))
                {
                    timeoutSeconds = CxtbllAccess.DEFAULT_TIMEOUT;
                }

                CxtbllAccess.OverrideQueryTimeout = timeoutSeconds;
            }

            _log.Debug("End WebServicePluginFactory.GetNewPlugin method");

            return import;
        }



    }
}
