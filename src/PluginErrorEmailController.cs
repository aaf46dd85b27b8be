/*
 * Maps a plugin key to the manager that sends its error emails, so RunSingleBatch can subscribe a
 * plugin and hand over its settings under one key.
 */
namespace LordeVan.XStream.Library
{
    using System.Collections.Generic;

    /// <summary>
    /// Keeps one SimpleErrorEmailManager per plugin key, and that manager holds the rate-limit
    /// history. The dictionary is locked, as the task and queue threads share one controller.
    /// </summary>
    public class PluginErrorEmailController
    {
        private Dictionary<string, IErrorEmailManager> _PluginEmailHandlers = new Dictionary<string, IErrorEmailManager>();
        /// <summary>
        /// A manager is created on first use of a key. Each call subscribes the plugin again, so
        /// registering the same plugin twice makes one error raise two send attempts.
        /// </summary>
        public void RegisterAPlugin(string pluginId, IManagedErrorEmailPlugin plugin)
        {
            lock (_PluginEmailHandlers)
            {
                if (!_PluginEmailHandlers.ContainsKey(pluginId))
                {
                    _PluginEmailHandlers.Add(pluginId, new SimpleErrorEmailManager());
                }

                _PluginEmailHandlers[pluginId].SetErrorEmailHandler(plugin);
            }
        }

        /// <summary>
        /// Returns true whenever the key is known, whether or not the plugin was subscribed; the
        /// manager stays in the map.
        /// </summary>
        public bool UnRegisterAPlugin(string pluginId, IManagedErrorEmailPlugin plugin)
        {
            lock (_PluginEmailHandlers)
            {
                if (_PluginEmailHandlers.ContainsKey(pluginId))
                {
                    _PluginEmailHandlers[pluginId].RemoveErrorEmailHandler(plugin);                
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Creates the manager if needed, so configuration can arrive before or after registration.
        /// </summary>
        public void updateConfig(string pluginId, LordeVan.XStream.Interfaces.IXStreamPluginConfiguration config)
        {
            lock (_PluginEmailHandlers)
            {
                if (!_PluginEmailHandlers.ContainsKey(pluginId))
                {
                    _PluginEmailHandlers.Add(pluginId, new SimpleErrorEmailManager());
                }

                _PluginEmailHandlers[pluginId].LoadAConfiguration(config);            
            }
        }
    }

}
