// Stand-in for UnityEngine.RenderTexture: a render target of a size, created and released (inert: nothing is drawn).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        // For Instantiate, which makes the copy first and then copies the fields.
        private RenderTexture() { }

        public RenderTexture(int width, int height, int depth)
        {
            widthValue = width;
            heightValue = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        private bool created;

        public bool Create()
        {
            created = true;
            return true;
        }

        public void Release() { created = false; }
    }
}
