using LordeVan.XStream.Interfaces;
using System;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Creates batch plug-ins from one stored type; GetNewPlugin and GetNewBatchPlugin return null
   /// when the type lacks the matching interface.
   /// </summary>
   public class BatchPluginFactory : PluginFactory
   {

      /// <summary>
      /// Initializes a new instance of the <see cref="BatchPluginFactory"/> class.
      /// </summary>
      /// <param name="pluginType">Type of the plugin.</param>
      /// <param name="instance">The instance.</param>
      /// <param name="updatedWhen">The updated when.</param>
      /// <param name="Interface">The _interface.</param>
      public BatchPluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface)
         : base(pluginType, instance, updatedWhen, Interface)
      {

      }

      /// <summary>
      /// Leaves LastUpdated at DateTime.MinValue and Interface null.
      /// </summary>
      public BatchPluginFactory(Type pluginType, string instance)
         : base(pluginType, instance)
      {

      }
      /// <summary>
      /// Gets the new plugin.
      /// </summary>
      /// <returns></returns>
      public IXExportAllPlugin GetNewPlugin()
      {
         // No settings are applied here, unlike the queue factory; the host applies them through
         // LoadSettings and UpdateSettings.
         return Activator.CreateInstance(this.ExportPlugin) as IXExportAllPlugin;
      }

      /// <summary>
      /// Gets the new batch plugin.
      /// </summary>
      /// <returns></returns>
      public IXStreamBatchPlugin GetNewBatchPlugin()
      {
         return Activator.CreateInstance(this.ExportPlugin) as IXStreamBatchPlugin;
      }
   }
}
