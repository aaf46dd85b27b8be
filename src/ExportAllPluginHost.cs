using LordeVan.XStream.Interfaces;
using System;
using log4net;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Manages the recurrence for a batch export plugin.
   /// </summary>
   public class ExportAllPluginHost : Recurrence, IBatchContact
   {
      /// <summary>
      /// Set once in the constructor and never replaced.
      /// </summary>
      private IXExportAllPlugin ExportPlugin;


      /// <summary>
      /// Each host owns its own settings instance, starting empty.
      /// </summary>
      ConfigurationSettings csConfiguration = new ConfigurationSettings();
      /// <summary>
      /// The log instance.
      /// </summary>       
      private static readonly ILog _log = LogManager.GetLogger(typeof(ExportAllPluginHost));

      /// <summary>
      /// Gets the log. The log.
      /// </summary>
      private static ILog Log
      {
         get { return ExportAllPluginHost._log; }
      }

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

      /// <summary>
      /// Initializes a new instance of the <see cref="ExportAllPluginHost"/> class.
      /// </summary>
      /// <param name="objExportPlugin">The obj export plugin.</param>
      public ExportAllPluginHost(IXExportAllPlugin objExportPlugin)
      {
         this.ExportPlugin = objExportPlugin;
      }

      /// <summary>
      /// Exports all.
      /// </summary>
      public string ExportAll()
      {
         // Plug-in failures never propagate: any exception is logged and turned into an error text
         // that is returned in place of the plug-in's response.
         string strResponse = null;
         try
         {
            strResponse = ExportPlugin.ExportAll();
         }
         catch (Exception exe)
         {
            _log.Error("Exception calling ExportAll in plugin.", exe);
            Console.WriteLine(exe);
            strResponse = string.Format("Exception calling ExportAll in plugin: {0}", exe.Message);
         }
         return strResponse;
      }

      /// <summary>
      /// Updates the settings.
      /// </summary>
      public void UpdateSettings()
      {
         // Run LoadSettings first; otherwise the plug-in receives the empty initial settings.
         ExportPlugin.UpdateSettings(this.Configuration.Settings);
      }

      /// <summary>
      /// Loads the settings.
      /// </summary>
      /// <param name="strXml">The STR XML.</param>
      public void LoadSettings(string strXml)
      {
         // Only fills the configuration; the plug-in sees it once UpdateSettings is called.
         this.Configuration.LoadSettings(strXml);
      }
   }
}
