using System;
using System.ComponentModel;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// The plugin ID (PluginExportType) of a plugin class, held in Description.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PluginExportTypeAttribute : DescriptionAttribute
    {
        public PluginExportTypeAttribute(string pluginExportType) : base(pluginExportType)
        {
        }
    }
}
