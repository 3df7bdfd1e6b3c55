// Stand-in for TMPro.TextMeshPro (TextMesh Pro): a TMP text placed in the world, with its renderer's sorting kept as data.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
        private int m_sortingOrder;
        private int m_sortingLayerID;

        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
        public int sortingLayerID { get => m_sortingLayerID; set => m_sortingLayerID = value; }
    }
}
