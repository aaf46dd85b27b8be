using System.Data;
using LordeVan.XStream.Interfaces;
using log4net;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Wraps a exportQueue plugin.
   /// </summary>
   public class ExportQueuePluginHost : HostContact
   {
      /// <summary>
      /// Set once in the constructor; every call forwards to this instance.
      /// </summary>
      private IXExportQueuePlugin ExportPlugin;


      /// <summary>
      /// Initializes a new instance of the <see cref="ExportQueuePluginHost"/> class.
      /// </summary>
      /// <param name="objExportPlugin">The obj export plugin.</param>
      public ExportQueuePluginHost(IXExportQueuePlugin objExportPlugin)
      {
         this.ExportPlugin = objExportPlugin;         
      }

      /// <summary>
      /// Exports the specified row.
      /// </summary>
      /// <param name="row">The row.</param>
      public string Export(DataRow row)
      {
         return ExportPlugin.Export(row);
      }

      /// <summary>
      /// Updates the settings.
      /// </summary>
      public override void UpdateSettings()
      {
         // Passes the Settings collection taken from the inherited Configuration, so the settings
         // have to be loaded before this runs.
         ExportPlugin.UpdateSettings(this.Configuration.Settings);
      }
   }
}
