using System.Collections.Generic;

namespace UI.Core.Device
{
    /// <summary>The application's shared resources by key; the project provides "CurrentDevice".</summary>
    public static class ResourceLocator
    {
        private static readonly Dictionary<string, object> Resources = new Dictionary<string, object>
        {
            { "CurrentDevice", new CurrentDevice() }
        };

        /// <summary>The resource under <paramref name="key"/>; when there is none of type T, default(T), or a KeyNotFoundException if <paramref name="throwIfMissing"/>.</summary>
        public static T Find<T>(string key, bool throwIfMissing)
        {
            if (Resources.TryGetValue(key, out var resource) && resource is T typed)
            {
                return typed;
            }

            if (throwIfMissing)
            {
                throw new KeyNotFoundException($"No resource '{key}' of type {typeof(T).Name}");
            }

            return default(T);
        }
    }
}
