// Stand-in for SimHub's plugin API: the host's property registry that device extensions publish to.
using System;
using System.Collections.Generic;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();

        /// <summary>Properties published by the plugins, by name; each call reads the current value.</summary>
        public IReadOnlyDictionary<string, Func<object>> Properties => _properties;

        public void AttachDelegate<T>(string name, Type pluginType, Func<T> valueProvider) =>
            _properties[name] = () => valueProvider();

        public void DetachDelegate(string name, Type pluginType) => _properties.Remove(name);
    }
}
