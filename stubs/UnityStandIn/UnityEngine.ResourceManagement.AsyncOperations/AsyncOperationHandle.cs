// Stand-in for UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T> (Addressables): an operation that is already complete.
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>Everything the stand-in loads is in memory, so a handle is made complete; yielding it in a coroutine goes on at once.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly TObject result;
        private readonly bool valid;

        internal AsyncOperationHandle(TObject result)
        {
            this.result = result;
            valid = true;
        }

        public bool IsDone { get { return valid; } }

        object IEnumerator.Current { get { return null; } }
        bool IEnumerator.MoveNext() { return !IsDone; }
        void IEnumerator.Reset() { }
    }
}
