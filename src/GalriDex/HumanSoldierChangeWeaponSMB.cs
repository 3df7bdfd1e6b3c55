    /*
     * When the animator enters this state, it looks up the HumanSoldierController on the
     * animator's object once, caches it, and tells it to switch to the weapon set in weaponToDraw.
     */
    using UnityEngine;

namespace GalriDex {
    public class HumanSoldierChangeWeaponSMB : StateMachineBehaviour {
        public SoldierWeapons weaponToDraw;
        private HumanSoldierController hSC;

        override public void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
            if (hSC == null) hSC = animator.GetComponent<HumanSoldierController> ();
            if (hSC) hSC.ChangeWeapon (weaponToDraw);
        }
    }
}
