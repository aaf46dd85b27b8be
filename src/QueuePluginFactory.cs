using LordeVan.XStream.Interfaces;
using System;
using System.Collections.Generic;

namespace LordeVan.XStream.Library
{

   /// <summary>
   /// Builds row-level plug-in instances of either queue interface from one stored type; the caller
   /// must pick the method matching Interface, or the as-cast yields null.
   /// </summary>
   public class QueuePluginFactory : PluginFactory
   {

      /// <summary>
      /// Initializes a new instance of the <see cref="QueuePluginFactory"/> class.
      /// </summary>
      /// <param name="pluginType">Type of the plugin.</param>
      /// <param name="instance">The instance.</param>
      /// <param name="updatedWhen">The updated when.</param>
      /// <param name="Interface">The _interface.</param>
      public QueuePluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface)
         : base(pluginType, instance, updatedWhen, Interface)
      {

      }
      public QueuePluginFactory(Type pluginType, string instance)
         : base(pluginType, instance)
      {

      }
      /// <summary>
      /// Gets the new plugin.
      /// </summary>
      /// <param name="xmlConfiguration">The XML configuration.</param>
      /// <returns></returns>
      public IXExportQueuePlugin GetNewPlugin(string xmlConfiguration)
      {
         // The as-cast returns null when the type does not implement IXExportQueuePlugin, and the
         // next line then throws NullReferenceException.
         var plugin = Activator.CreateInstance(this.ExportPlugin) as IXExportQueuePlugin;
         Dictionary<string, string> config = ConfigurationSettings.GetSettingsFromXML(xmlConfiguration);
         plugin.UpdateSettings(config);

         // The timeout is set on a thread-static, so it applies to every later query on this
         // thread, not just this plug-in's. An unparsable value falls back to 600, while an absent key leaves
         // the current value alone.
         if (config.ContainsKey("SqlQueryTimeout"))
         {
            Int32 CommandTimeout;
            if (!Int32.TryParse(config["SqlQueryTimeout"], out CommandTimeout))
            {
               CommandTimeout = CxtbllAccess.DEFAULT_TIMEOUT;
            }
            CxtbllAccess.OverrideQueryTimeout = CommandTimeout;
         }

         return plugin;
      }

      /// <summary>
      /// Gets the new queue plugin host.
      /// </summary>
      /// <returns></returns>
      public IXStreamQueuePlugin GetNewQueuePlugin(string xmlConfiguration)
      {         
         // Same rules as GetNewPlugin, but this interface receives the whole ConfigurationSettings
         // object rather than a dictionary.
         var plugin = Activator.CreateInstance(this.ExportPlugin) as IXStreamQueuePlugin;

         var config = new ConfigurationSettings();
         config.LoadSettings(xmlConfiguration);
         plugin.UpdateSettings(config);

         if (config.ContainsKey("SqlQueryTimeout"))
         {
            Int32 CommandTimeout;
            if (!Int32.TryParse(config.GetSetting("SqlQueryTimeout"), out CommandTimeout))
            {
               CommandTimeout = CxtbllAccess.DEFAULT_TIMEOUT;
            }
            CxtbllAccess.OverrideQueryTimeout = CommandTimeout;
         }

         return plugin;
      }
   }
}
