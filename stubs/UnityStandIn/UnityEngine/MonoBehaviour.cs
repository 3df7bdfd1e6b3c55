// Stand-in for UnityEngine.MonoBehaviour: coroutines on top of Behaviour.
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner == null || !owner.activeInHierarchy || destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (owner != null ? owner.name : "") + "' is inactive!");
                return null;
            }
            var c = new Coroutine { routine = routine, owner = this };
            c.stack.Push(routine);
            coroutines.Add(c);
            World.StepCoroutine(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.finished = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) StopCoroutine(c);
        }
    }
}
