// Stand-in for UnityEngine.Shader: a named shader object and property ids (inert: nothing is compiled or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Property ids stay the same for the whole process: game classes keep them in static fields.
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader() { }
        private Shader(string shaderName) { name = shaderName; }

        /// <summary>The shader of that name; the same object for the same name until the next Engine.Boot.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                found[name] = shader;
            }
            return shader;
        }

        /// <summary>One id per property name, the same for the same name.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id))
                {
                    id = ids.Count + 1;
                    ids[name ?? ""] = id;
                }
                return id;
            }
        }

        internal static void ResetFound() { found.Clear(); }
    }
}
