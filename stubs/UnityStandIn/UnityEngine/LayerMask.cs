// Stand-in for UnityEngine.LayerMask: a set of layers as bits of an int.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int mask;

        public int value
        {
            get => mask;
            set => mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }
}
