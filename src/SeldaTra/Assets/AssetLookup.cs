/*
 * Finds assets the game has already loaded, by name. The first hit for a type and name is
 * cached, so later calls skip the search over every loaded object. A miss is not cached: the
 * asset may simply not be loaded yet, and a later call should still find it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeldaTra.Assets
{
    // Borrows the game's own assets (sprites, sound prefabs) instead of shipping copies.
    internal static class AssetLookup
    {
        public static T Find<T>(string name) where T : Object
        {
            var key = (typeof(T), name);
            // A cached asset that was destroyed compares equal to null, so it is looked up again.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return (T)cached;

            // FindObjectsOfTypeAll also returns assets no scene object uses, such as prefabs.
            foreach (var asset in Resources.FindObjectsOfTypeAll<T>())
            {
                if (asset.name != name) continue;
                Cache[key] = asset;
                return asset;
            }
            return null;
        }

        static readonly Dictionary<(Type, string), Object> Cache = new Dictionary<(Type, string), Object>();
    }
}
