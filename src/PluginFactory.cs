using System;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
   /// <summary>
   /// The Plugin Factory.
   /// </summary>
   public class PluginFactory : IDisposable
   {
      /// <summary>
      /// Zero until an ExportTypeAttribute is found; a type without one keeps ExportType at 0.
      /// </summary>
      private int intExportType;
      
      /// <summary>
      /// Represents the plugin type reference.
      /// </summary>
      protected Type ExportPlugin;

      /// <summary>
      /// Gets or sets the interface.
      /// </summary>
      /// <value>The interface.</value>
      public Type Interface { get; set; }
      
      /// <summary>
      /// Null when the type has no PluginExportTypeAttribute, so callers that call Equals on
      /// PluginExportType will throw for such a factory.
      /// </summary>
      private string strPluginExportType;
      /// <summary>
      /// The last updated datetime marker
      /// </summary>
      private DateTime lastUpdated;
      /// <summary>
      /// Initializes a new instance of the <see cref="PluginFactory"/> class.
      /// </summary>
      /// <param name="pluginType">Type of the plugin.</param>
      /// <param name="instance">The instance.</param>
      /// <param name="updatedWhen">The updated when.</param>
      /// <param name="Interface">The _interface.</param>
      public PluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface) : this(pluginType, instance)
      {
         // The two-argument constructor leaves lastUpdated at DateTime.MinValue and Interface at
         // null.
         lastUpdated = updatedWhen;
         this.Interface = Interface;
      }

      public PluginFactory(Type pluginType, string instance)
      {
         // Load Export Type from Attribute - THis is the logical type of the plugin function
         object[] attributes = pluginType.GetCustomAttributes(typeof(ExportTypeAttribute), true);

         // Only the first attribute is used; any further ExportTypeAttribute instances are
         // ignored.
         if (attributes.Length > 0) // Should be only one
         {
            ExportTypeAttribute exportAttribute = (ExportTypeAttribute)attributes[0];

            this.intExportType = exportAttribute.ExportType;
         }

         // Do the same for the Plugin Export Type
         attributes = pluginType.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);

         // Inherited attributes count too, because the lookup passes true for inherit.
         if (attributes.Length > 0) // Should be only one
         {
            // String value.
            PluginExportTypeAttribute exportPluginAttribute = (PluginExportTypeAttribute)attributes[0];

            this.strPluginExportType = exportPluginAttribute.Description;
         }

         this.ExportPlugin = pluginType;
         this.Instance = instance;
      }
      /// <summary>
      /// Gets the last updated.
      /// </summary>
      /// <value>The last updated.</value>
      public DateTime LastUpdated { get { return this.lastUpdated; } }

      public void Dispose() {}


      #region "Public Properties"
      public int ExportType
      {
         get { return intExportType; }
      }
      public string PluginExportType
      {
         get { return strPluginExportType; }
      }
      #endregion

      /// <summary>
      /// Gets or sets the instance.
      /// </summary>
      /// <value>The instance.</value>
      public string Instance { get; set; }
   }
}
