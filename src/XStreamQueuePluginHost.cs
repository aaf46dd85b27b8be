using System.Data;
using LordeVan.XStream.Interfaces;
using log4net;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// Row-level host for the newer queue interface; it hands over the whole Configuration object
   /// rather than its Settings.
   /// </summary>
   public class XStreamQueuePluginHost : HostContact
   {
      private IXStreamQueuePlugin ExportPlugin;

      /// <summary>
      /// Initializes a new instance of the <see cref="XStreamQueuePluginHost"/> class.
      /// </summary>
      /// <param name="objExportPlugin">The obj export plugin.</param>
      public XStreamQueuePluginHost(IXStreamQueuePlugin objExportPlugin)
      {
         this.ExportPlugin = objExportPlugin;
      }

      /// <summary>
      /// Processes the specified row.
      /// </summary>
      /// <param name="row">The row.</param>
      public void Process(DataRow row)
      {
         ExportPlugin.Process(row);
      }

      /// <summary>
      /// Updates the settings.
      /// </summary>
      public override void UpdateSettings()
      {
         // The plug-in receives the configuration object itself, so later changes to it may be
         // visible to the plug-in.
         ExportPlugin.UpdateSettings(this.Configuration);
      }
   }
}
