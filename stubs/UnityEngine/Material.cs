// Stand-in for UnityEngine (the engine): Material, made from a shader and named after it.
namespace UnityEngine
{
    public partial class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; set; }
    }
}
