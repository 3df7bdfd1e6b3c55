// Stand-in for TMPro.TextMeshProUGUI (TextMesh Pro): a TMP text on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
