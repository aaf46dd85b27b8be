using System.IO;
using System.ServiceModel.Web;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Host for an Exchange Plugin. Called from 
    /// the Exchange Factory to load plugins and pass the configuration
    /// and connection into it.
    /// 
    /// Each plugin is hosted by an instance of this object. The plugin
    /// interacts with the source is to be imported from, or the destination
    /// that the data is to be exported to.
    /// </summary>
    public class WebServicePluginHost
    {
        private ConfigurationSettings csConfiguration = new ConfigurationSettings();
        
        private IXStreamWebServicePlugin WebServicePlugin;

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(WebServicePluginHost));

        private static log4net.ILog Log
        {
            get { return _log; }
        }

        public ConfigurationSettings Configuration
        {
            get { return csConfiguration; }
        }


        /// <summary>
        /// The plugin is held by reference; one host wraps one plugin.
        /// </summary>
        public WebServicePluginHost(IXStreamWebServicePlugin objWebServicePlugin)
        {

            WebServicePlugin = objWebServicePlugin;


        }

        /// <summary>
        /// context is passed by reference, so a context the plugin replaces is returned to the
        /// caller.
        /// </summary>
        public Stream Process(string[] parameters, Stream data, ref WebOperationContext context)
        {
            Log.Debug("Begin WebServicePluginHost.Process method");

            Stream value = null;

            try
            {
                value = WebServicePlugin.Process(parameters, data, ref context);
            }
            catch (System.Exception e)
            {
                Log.Error("Exception calling Process in plugin.", e);
                // Logged here, then rethrown with its original stack trace.
                throw;

            }

            Log.Debug("End WebServicePluginHost.Process method");

            return value;
        }

        /// <summary>
        /// Pushes the current Configuration object to the plugin. It starts empty and holds only
        /// what callers have added through the Configuration property.
        /// </summary>
        public void UpdateSettings()
        {
            WebServicePlugin.UpdateSettings(Configuration);
        }



    }
}
