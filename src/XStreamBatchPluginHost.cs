using System.Data;
using LordeVan.XStream.Interfaces;
using log4net;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Manages the recurrence for a batch export plugin.
   /// </summary>
   public class XStreamBatchPluginHost : Recurrence, IBatch
   {
      #region Member Variables      
      /// <summary>
      /// Created empty with the host and filled by LoadSettings.
      /// </summary>
      private ConfigurationSettings csConfiguration = new ConfigurationSettings();
      private IXStreamBatchPlugin Plugin;
      /// <summary>
      /// The log instance.
      /// </summary>       
      private static readonly ILog _log = LogManager.GetLogger(typeof(XStreamBatchPluginHost));

      /// <summary>
      /// Gets the log. The log.
      /// </summary>
      private static ILog Log
      {
         get { return XStreamBatchPluginHost._log; }
      }

      #endregion

      /// <summary>
      /// Gets the configuration.
      /// </summary>
      /// <value>The configuration.</value>
      public ConfigurationSettings Configuration
      {
         get
         {
            return this.csConfiguration;
         }
      }
      #region Constructor
      /// <summary>
      /// Initializes a new instance of the <see cref="XStreamBatchPluginHost"/> class.
      /// </summary>
      /// <param name="plugin">The plugin.</param>
      public XStreamBatchPluginHost(IXStreamBatchPlugin plugin)
      {
         // Held for the host's lifetime.
         this.Plugin = plugin;
      }

      #endregion


      /// <summary>
      /// Processes the specified batch row.
      /// </summary>
      public void Process(DataRow rowBatch)
      {
         // Exceptions from the plug-in propagate to the caller, unlike
         // ExportAllPluginHost.ExportAll.
         Plugin.Process(rowBatch);
      }
      /// <summary>
      /// Updates the settings.
      /// </summary>
      public void UpdateSettings()
      {
         // Passes the whole configuration object; LoadSettings must run first.
         Plugin.UpdateSettings(this.Configuration);
      }
      /// <summary>
      /// Loads the settings.
      /// </summary>
      /// <param name="strXml">The STR XML.</param>
      public void LoadSettings(string strXml)
      {
         // Does not push the new values to the plug-in; call UpdateSettings afterwards.
         this.Configuration.LoadSettings(strXml);
      }
   }
}
