// Stand-in for UnityEngine.AsyncOperation: a scene load or unload that the stand-in finishes on a later frame.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        internal bool done;

        public bool isDone { get { return done; } }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done) value?.Invoke(this);
                else completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        internal void Finish()
        {
            done = true;
            progress = 1f;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}
