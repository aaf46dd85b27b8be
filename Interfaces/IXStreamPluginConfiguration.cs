using System.Collections.Generic;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// The settings a plugin is given: the key/value pairs of its ConfigXML.
    /// </summary>
    public interface IXStreamPluginConfiguration
    {
        Dictionary<string, string> Settings { get; }

        bool ContainsKey(string key);

        string GetSetting(string key);
    }
}
