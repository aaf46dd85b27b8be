using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library.General.PluginAssembly
{
    /// <summary>
    /// Reads what a plug-in assembly declares. Meant to run inside a throwaway AppDomain, since the
    /// assembly stays loaded in the domain that reads it.
    /// </summary>
    public class PluginAssemblyUtility
    {
        /// <summary>
        /// Returns the plugin IDs (PluginExportTypeAttribute descriptions) that the assembly's types declare.
        /// </summary>
        public string[] getPluginIdsFromBytes(ref byte[] bytes)
        {
            Type[] types;
            try
            {
                types = Assembly.Load(bytes).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            List<string> ids = new List<string>();
            foreach (Type type in types)
            {
                foreach (PluginExportTypeAttribute attribute in type.GetCustomAttributes(typeof(PluginExportTypeAttribute), true))
                {
                    ids.Add(attribute.Description);
                }
            }
            return ids.ToArray();
        }
    }
}
