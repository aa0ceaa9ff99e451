// Stand-in for UnityEngine (the engine): Shader. Find gives the built-in shader of that name;
// here every name is one.
namespace UnityEngine
{
    public partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }
}
