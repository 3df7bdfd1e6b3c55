namespace GalriDex
{
    using UnityEngine;

    /// <summary>
    /// The soldier's hand-held weapons. The animator's weapon-draw states call ChangeWeapon
    /// (through HumanSoldierChangeWeaponSMB), which shows the drawn weapon's models and hides the
    /// rest.
    /// </summary>
    public class HumanSoldierController : MonoBehaviour
    {
        [SerializeField] private SoldierWeapons currentWeapon = SoldierWeapons.None;

        [Header("Weapon models (any may be left empty)")]
        [SerializeField] private GameObject assaultRifle;
        [SerializeField] private GameObject bazooka;
        [SerializeField] private GameObject rifle;
        [SerializeField] private GameObject gun;
        [Tooltip("Both hands' guns for DualGun.")]
        [SerializeField] private GameObject[] dualGuns = new GameObject[0];

        private void Awake()
        {
            // The models start out matching the weapon set in the inspector.
            ShowWeapon(currentWeapon);
        }

        /// <summary>
        /// Draws the given weapon: its models are shown and every other weapon is hidden. None
        /// leaves the hands empty.
        /// </summary>
        public void ChangeWeapon(SoldierWeapons weapon)
        {
            currentWeapon = weapon;
            ShowWeapon(weapon);
        }

        private void ShowWeapon(SoldierWeapons weapon)
        {
            SetShown(assaultRifle, weapon == SoldierWeapons.AssaultRifle);
            SetShown(bazooka, weapon == SoldierWeapons.Bazooka);
            SetShown(rifle, weapon == SoldierWeapons.Rifle);
            SetShown(gun, weapon == SoldierWeapons.Gun);
            if (dualGuns != null)
            {
                foreach (GameObject dualGun in dualGuns)
                {
                    SetShown(dualGun, weapon == SoldierWeapons.DualGun);
                }
            }
        }

        private static void SetShown(GameObject model, bool shown)
        {
            if (model != null && model.activeSelf != shown)
            {
                model.SetActive(shown);
            }
        }
    }
}
