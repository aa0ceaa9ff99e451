// Stand-in for UnityEngine (the engine): Resources.FindObjectsOfTypeAll, which returns every loaded
// object of a type, assets and inactive objects included.
using System.Linq;

namespace UnityEngine
{
    public partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }
}
