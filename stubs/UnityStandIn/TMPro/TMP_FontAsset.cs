// Stand-in for TMPro.TMP_Asset and TMP_FontAsset (TextMesh Pro): a font asset and its material, kept as data.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        /// <summary>The material the asset draws with.</summary>
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }
}
