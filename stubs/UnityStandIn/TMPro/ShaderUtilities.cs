// Stand-in for TMPro.ShaderUtilities (TextMesh Pro): the shader property ids of TMP's materials.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static int ID_FaceDilate => Shader.PropertyToID("_FaceDilate");
    }
}
