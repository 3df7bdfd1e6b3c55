/*
 * Shows a tooltip for the field unit whose head, projected to the screen, is nearest the mouse. A
 * unit must stay the candidate for showDelay seconds before the first show. After that, the
 * tooltip follows another unit at once and stays up while the mouse is within a wider keep radius.
 * Contents are rebuilt every refreshInterval and only moved in between. Setup must run first,
 * since Update does nothing without a tooltip.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class FieldUnitHover : MonoBehaviour
{
	/// <summary>
	/// Screen height the pixel radii are tuned for; at 600 px high, the 60 px pick radius becomes
	/// 30.
	/// </summary>
	private const float ReferenceHeight = 1200f;

	[Tooltip("ユニットの頭の画面の位置から、どれだけ近づいたら選ぶか(画面の高さ 1200 での値)。仮置き")]
	[SerializeField]
	[Min(1f)]
	private float pickRadius = 60f;

	[Tooltip("出た後は、この倍の距離まで離れるまで消さない。仮置き")]
	[SerializeField]
	[Min(1f)]
	private float keepRadiusScale = 1.3f;

	[Tooltip("同じユニットの近くに、何秒いたら出すか。仮置き")]
	[SerializeField]
	[Min(0f)]
	private float showDelay = 0.25f;

	[Tooltip("足元から、どれだけ上を頭の位置とするか(m)。撤去の時の選び方と同じ値。仮置き")]
	[SerializeField]
	[Min(0f)]
	private float pickHeight = 1f;

	[Tooltip("HP などの数字を書き直す間隔(秒)。毎フレーム書き直すと、文字を作る分だけ重くなるため。仮置き")]
	[SerializeField]
	[Min(0.02f)]
	private float refreshInterval = 0.2f;

	private UnitTooltip tooltip;

	private Camera targetCamera;

	private bool isAbilityTargeting;

	private Unit candidate;

	private float candidateTime;

	private Unit shown;

	private DefenseBase shownBase;

	private UnitSkillRunner shownSkill;

	private float refreshTimer;

	public void Setup(Transform tooltipParent, UiTheme theme, TMP_FontAsset font)
	{
		if (tooltip == null)
		{
			tooltip = UnitTooltip.Create(tooltipParent, theme, font);
			tooltip.name = "FieldUnitTooltip";
		}
	}

	private void OnEnable()
	{
		GameEvents.OnAbilityTargetingChanged += HandleAbilityTargetingChanged;
	}

	private void OnDisable()
	{
		GameEvents.OnAbilityTargetingChanged -= HandleAbilityTargetingChanged;
		Clear();
	}

	private void HandleAbilityTargetingChanged(AbilityData ability)
	{
		isAbilityTargeting = ability != null;
	}

	private void Update()
	{
		if (tooltip == null)
		{
			return;
		}
		if (targetCamera == null)
		{
			targetCamera = Camera.main;
		}
		Mouse current = Mouse.current;
		// No mouse, no camera, ability targeting or the pointer over UI hides the tooltip and
		// restarts the delay.
		if (current == null || targetCamera == null || isAbilityTargeting || (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()))
		{
			Clear();
			return;
		}
		Vector2 mousePosition = current.position.ReadValue();
		float scale = Screen.height / ReferenceHeight;
		float radius = pickRadius * scale;
		Unit unit = FindNearest(mousePosition, radius, out var point, out var owner);
		// Outside the pick radius, the shown unit stays while the mouse is within radius times
		// keepRadiusScale, for example 60 × 1.3 = 78 px at 1200 high.
		if (unit == null && shown != null && TryGetScreenPoint(shown, out var shownPoint) && (shownPoint - mousePosition).sqrMagnitude <= radius * keepRadiusScale * radius * keepRadiusScale)
		{
			unit = shown;
			point = shownPoint;
			owner = shownBase;
		}
		if (unit == null)
		{
			Clear();
			return;
		}
		// The delay applies only while nothing is shown, so switching from one shown unit to
		// another is immediate.
		if (shown == null)
		{
			if (unit != candidate)
			{
				candidate = unit;
				candidateTime = 0f;
			}
			// Unscaled time keeps the delay and refresh running while the game's time scale is
			// changed.
			candidateTime += Time.unscaledDeltaTime;
			if (candidateTime < showDelay)
			{
				return;
			}
		}
		if (unit != shown)
		{
			shown = unit;
			shownBase = owner;
			shownSkill = shown.GetComponent<UnitSkillRunner>();
			// Zeroing the timer makes the first frame on a new unit do a full ShowLive instead of
			// a move.
			refreshTimer = 0f;
		}
		refreshTimer -= Time.unscaledDeltaTime;
		if (refreshTimer <= 0f)
		{
			refreshTimer = refreshInterval;
			tooltip.ShowLive(shown, shownSkill, point, BuildRemoveHint());
		}
		else
		{
			tooltip.MoveTo(point);
		}
	}

	private Unit FindNearest(Vector2 mousePosition, float radius, out Vector2 point, out DefenseBase owner)
	{
		Unit result = null;
		point = Vector2.zero;
		owner = null;
		// Starting at radius squared excludes units outside the radius; with <=, a later unit at
		// equal distance wins.
		float bestSqrDistance = radius * radius;
		System.Collections.Generic.IReadOnlyList<DefenseBase> activeBases = DefenseBase.ActiveBases;
		for (int i = 0; i < activeBases.Count; i++)
		{
			DefenseBase defenseBase = activeBases[i];
			if (defenseBase == null)
			{
				continue;
			}
			for (int j = 0; j < defenseBase.SlotCount; j++)
			{
				Unit slotUnit = defenseBase.GetSlotUnit(j);
				if (!(slotUnit == null) && TryGetScreenPoint(slotUnit, out var screenPoint))
				{
					float sqrMagnitude = (screenPoint - mousePosition).sqrMagnitude;
					if (sqrMagnitude <= bestSqrDistance)
					{
						bestSqrDistance = sqrMagnitude;
						result = slotUnit;
						point = screenPoint;
						owner = defenseBase;
					}
				}
			}
		}
		return result;
	}

	private string BuildRemoveHint()
	{
		// No removal hint is given while the base is occupied.
		if (shown == null || shownBase == null || shownBase.IsOccupied)
		{
			return string.Empty;
		}
		if (!shown.IsDead)
		{
			return Loc.Get("unit.tip.remove", RemovalPricing.GetRefund(shown));
		}
		return Loc.Get("unit.tip.remove_fallen", RemovalPricing.GetFallenCost());
	}

	private bool TryGetScreenPoint(Unit unit, out Vector2 point)
	{
		Vector3 screenPosition = targetCamera.WorldToScreenPoint(unit.transform.position + Vector3.up * pickHeight);
		point = new Vector2(screenPosition.x, screenPosition.y);
		// z at or below 0 means the point is behind the camera, so that unit is skipped.
		return screenPosition.z > 0f;
	}

	private void Clear()
	{
		candidate = null;
		candidateTime = 0f;
		shown = null;
		shownBase = null;
		shownSkill = null;
		if (tooltip != null)
		{
			tooltip.Hide();
		}
	}
}
