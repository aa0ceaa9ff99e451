// Stand-in for UnityEngine (the engine): Sprite. The game loads its sprites from asset bundles;
// here a sprite is made with new and named, and lives like any other engine object.
namespace UnityEngine
{
    public partial class Sprite : Object
    {
    }
}
