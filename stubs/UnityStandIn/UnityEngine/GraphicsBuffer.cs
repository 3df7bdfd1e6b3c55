// Stand-in for UnityEngine.GraphicsBuffer: a GPU buffer whose data is kept in memory until released (inert: nothing runs on a GPU).
using System;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        /// <summary>
        /// The copied data is never read back, as this stub has no GetData, unlike Unity's
        /// GraphicsBuffer.
        /// </summary>
        private Array data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("GraphicsBuffer count must be positive.", nameof(count));
            if (stride <= 0) throw new ArgumentException("GraphicsBuffer stride must be positive.", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        private bool released;

        public void SetData(Array data)
        {
            if (released) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            if (data == null) throw new ArgumentNullException(nameof(data));
            this.data = (Array)data.Clone();
        }

        public void Release()
        {
            released = true;
            data = null;
        }

        public void Dispose() { Release(); }
    }
}
