/*
 * Looks up the game's loaded sprites by name, through AssetLookup and its cache.
 */
using SeldaTra.Assets;
using UnityEngine;

namespace SeldaTra.UI
{
    // The game's UI sprites, so mod widgets wear the same frames as the game's menus.
    internal static class UiSprites
    {
        // Null while the game has not loaded the sprite.
        public static Sprite Get(string name) => AssetLookup.Find<Sprite>(name);
    }
}
