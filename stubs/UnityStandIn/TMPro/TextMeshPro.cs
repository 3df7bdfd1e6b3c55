// Stand-in for TMPro.TextMeshPro (TextMesh Pro): a TMP text placed in the world.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
