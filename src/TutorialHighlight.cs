/*
 * Overlays tutorial pointers on their own screen-space canvas: up to three pulsing frames with
 * arrows around UI elements, and up to three ground rings with screen arrows over world positions.
 * SetTargets or SetBaseTarget stores targets as rect getters or world points, and every LateUpdate
 * repositions them, so a moved, hidden or replaced element is followed without setting targets
 * again. Create and CreateForScreen must run Build before Clear, because Clear touches the images
 * Build makes. A front-line target keeps the base list and re-picks the unmanned bases each frame,
 * optionally narrowed to one base by SetFrontLineFocus.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws pulsing frames, pointing arrows and ground rings at tutorial
/// targets; owns no game state.
/// </summary>
public class TutorialHighlight : MonoBehaviour
{
	/// <summary>
	/// Frame, arrow and bob sizes are canvas units; ring radii and the arrow height are world
	/// units. MaxWorldTargets sizes the point and radius arrays while AddWorldTarget caps by
	/// MaxFrames; both are 3.
	/// </summary>
	const int MaxFrames = 3;
	const float FrameOutset = 12f;
	const float FrameThickness = 0.35f;
	const float ArrowSize = 64f;
	const float ArrowGap = 14f;
	const float ArrowBob = 12f;
	const float PulseSpeed = 4f;
	const float MinAlpha = 0.35f;
	const float WorldArrowHeight = 5f;
	const float BaseRingRadius = 5.4f;
	const float HeliRingRadius = 8f;
	const float RingWidth = 0.3f;
	const int MaxWorldTargets = 3;

	UiTheme theme;
	Camera worldCamera;
	RectTransform canvasRect;
	Canvas canvas;

	readonly Image[] frames = new Image[MaxFrames];
	readonly Image[] frameArrows = new Image[MaxFrames];
	readonly Image[] worldArrows = new Image[MaxFrames];
	readonly AbilityRangeCircle[] rings = new AbilityRangeCircle[MaxFrames];
	readonly Vector3[] corners = new Vector3[4];
	/// <summary>
	/// Getters rather than rects, so each frame re-resolves the element; a getter returning null
	/// hides its frame.
	/// </summary>
	readonly List<Func<RectTransform>> uiTargets = new List<Func<RectTransform>>();
	readonly Vector3[] worldPoints = new Vector3[MaxWorldTargets];
	readonly float[] ringRadii = new float[MaxWorldTargets];
	/// <summary>
	/// Count of leading entries in worldPoints, ringRadii and rings in use; UpdateWorldTarget hides
	/// arrows at or past it.
	/// </summary>
	int worldTargetCount;
	bool isScreenOnly;
	/// <summary>
	/// Non-null while a FrontLineEmpty target is set; LateUpdate then rebuilds the world targets
	/// from it.
	/// </summary>
	IReadOnlyList<DefenseBase> trackedFrontLine;
	DefenseBase frontLineFocus;

	public static TutorialHighlight Create(UiTheme theme, Material ringMaterial)
	{
		GameObject host = new GameObject("TutorialHighlight");
		TutorialHighlight highlight = host.AddComponent<TutorialHighlight>();
		highlight.theme = theme;
		highlight.worldCamera = Camera.main;
		highlight.Build(ringMaterial);
		// Hides every image Build just made, so nothing shows until targets are set.
		highlight.Clear();
		return highlight;
	}

	/// <summary>
	/// For the dedicated highlight stage (TutorialHighlightStage): screen
	/// arrow-frames only — no world camera capture, no 3D ring/arrow objects
	/// (those belong to the live battle and must not be created here).
	/// </summary>
	public static TutorialHighlight CreateForScreen(UiTheme theme, int sortingOrder)
	{
		GameObject host = new GameObject("TutorialHighlight");
		TutorialHighlight highlight = host.AddComponent<TutorialHighlight>();
		highlight.theme = theme;
		// Set before Build so the missing ring material logs no warning; Build(null) leaves every
		// ring null.
		highlight.isScreenOnly = true;
		highlight.Build(null);
		// Must follow Build, which sets 210, so the caller's order wins.
		highlight.canvas.sortingOrder = sortingOrder;
		highlight.Clear();
		return highlight;
	}

	public void SetTargets(IReadOnlyList<TutorialHighlightTarget> targets)
	{
		// Replaces rather than adds to the previous targets; a null list leaves everything
		// cleared.
		Clear();
		if (targets == null)
		{
			return;
		}
		foreach (TutorialHighlightTarget target in targets)
		{
			AddTarget(target);
		}
	}

	public void SetBaseTarget(DefenseBase defenseBase)
	{
		Clear();
		// Screen-only instances have no rings, so no world target is added.
		if (defenseBase != null && !isScreenOnly)
		{
			AddWorldTarget(defenseBase.transform.position, BaseRingRadius);
		}
	}

	public void SetFrontLineFocus(DefenseBase defenseBase)
	{
		// Clear resets this, so it has to be called after SetTargets or SetBaseTarget or the focus
		// is lost.
		frontLineFocus = defenseBase;
	}

	public void Clear()
	{
		uiTargets.Clear();
		trackedFrontLine = null;
		frontLineFocus = null;
		for (int i = 0; i < MaxFrames; i++)
		{
			frames[i].gameObject.SetActive(false);
			frameArrows[i].gameObject.SetActive(false);
		}
		ClearWorldTargets();
	}

	void ClearWorldTargets()
	{
		worldTargetCount = 0;
		for (int i = 0; i < MaxFrames; i++)
		{
			worldArrows[i].gameObject.SetActive(false);
			if (rings[i] != null)
			{
				rings[i].SetVisible(false);
			}
		}
	}

	/// <summary>
	/// Routes each target to a world point, the front-line list or a rect getter. Each bar or panel
	/// is looked up once and cached in the fields below; the lambdas read the field, so a destroyed
	/// component makes the getter return null. RetreatButtons takes two of the three UI slots.
	/// </summary>
	void AddTarget(TutorialHighlightTarget target)
	{
		switch (target)
		{
			case TutorialHighlightTarget.FrontBase:
			case TutorialHighlightTarget.Helicopter:
				Vector3 point;
				if (TryGetWorldPoint(target, out point))
				{
					// Helicopter rings use the 8-unit radius, front bases 5.4.
					AddWorldTarget(point, target == TutorialHighlightTarget.Helicopter ? HeliRingRadius : BaseRingRadius);
				}
				break;
			case TutorialHighlightTarget.FrontLineEmpty:
				// Only the list is kept; RefreshFrontLineTargets picks the ringed bases from it
				// every frame.
				trackedFrontLine = GetFrontLineBases();
				break;
			case TutorialHighlightTarget.FirstUnitCard:
				if (cardBar == null)
				{
					cardBar = FindAnyObjectByType<UnitCardBar>();
				}
				AddUiTarget(() => cardBar != null ? cardBar.GetUnitCardRect(0) : null);
				break;
			case TutorialHighlightTarget.FirstAbility:
				if (abilityBar == null)
				{
					abilityBar = FindAnyObjectByType<AbilityBar>();
				}
				AddUiTarget(() => abilityBar != null ? abilityBar.GetButtonRect(0) : null);
				break;
			case TutorialHighlightTarget.SpeedButton:
				if (speedController == null)
				{
					speedController = FindAnyObjectByType<GameSpeedController>();
				}
				AddUiTarget(() => speedController != null ? speedController.SpeedButtonRect : null);
				break;
			case TutorialHighlightTarget.RetreatButtons:
				if (retreatPanel == null)
				{
					retreatPanel = FindAnyObjectByType<RetreatPointPanel>();
				}
				AddUiTarget(() => retreatPanel != null ? retreatPanel.AdvanceButtonRect : null);
				AddUiTarget(() => retreatPanel != null ? retreatPanel.RetreatButtonRect : null);
				break;
			case TutorialHighlightTarget.None:
				break;
			default:
				// Other UI targets: look the live element up through
				// TutorialAnchor each LateUpdate.
				AddUiTarget(() => TutorialAnchor.FindRect(target));
				break;
		}
	}

	/// <summary>
	/// Filled by AddTarget; a cache still null is looked up again on the next matching target.
	/// </summary>
	UnitCardBar cardBar;
	AbilityBar abilityBar;
	GameSpeedController speedController;
	RetreatPointPanel retreatPanel;

	/// <summary>
	/// World point a highlight target points at, for markers that live in the
	/// battle rather than recreating one (the stage's tutorial bases). False
	/// when the target has no current world position or is a UI target.
	/// </summary>
	public static bool TryGetWorldPoint(TutorialHighlightTarget target, out Vector3 point)
	{
		// For FrontLineEmpty the point is the mean of the non-null bases, e.g. bases at x = 0, 10
		// and 20 give x = 10.
		point = Vector3.zero;
		switch (target)
		{
			case TutorialHighlightTarget.FrontBase:
				DefenseBase frontBase = FindFrontBase();
				if (frontBase == null)
				{
					return false;
				}
				point = frontBase.transform.position;
				return true;
			case TutorialHighlightTarget.Helicopter:
				Headquarters hq = MapContext.Current != null ? MapContext.Current.Headquarters : null;
				if (hq == null)
				{
					return false;
				}
				point = hq.transform.position;
				return true;
			case TutorialHighlightTarget.FrontLineEmpty:
				IReadOnlyList<DefenseBase> line = GetFrontLineBases();
				if (line == null)
				{
					return false;
				}
				int count = 0;
				Vector3 sum = Vector3.zero;
				foreach (DefenseBase defenseBase in line)
				{
					if (defenseBase != null)
					{
						sum += defenseBase.transform.position;
						count++;
					}
				}
				if (count == 0)
				{
					return false;
				}
				point = sum / count;
				return true;
			default:
				return false;
		}
	}

	static DefenseBase FindFrontBase()
	{
		IReadOnlyList<DefenseBase> line = GetFrontLineBases();
		// Index Count / 2: five bases give index 2, the exact middle; four give index 2, the later
		// of the middle pair.
		return (line != null && line.Count > 0) ? line[line.Count / 2] : null;
	}

	public static IReadOnlyList<DefenseBase> GetFrontLineBases()
	{
		// Lines[0] is taken as the front line. Returns null rather than an empty list, so callers
		// need only a null check.
		DefenseGrid grid = MapContext.Current != null ? MapContext.Current.Grid : null;
		if (grid == null || grid.Lines == null || grid.Lines.Count == 0 || grid.Lines[0] == null)
		{
			return null;
		}
		IReadOnlyList<DefenseBase> bases = grid.Lines[0].Bases;
		return (bases != null && bases.Count > 0) ? bases : null;
	}

	public static DefenseBase FindLeftmostEmptyFrontBase(Camera camera)
	{
		IReadOnlyList<DefenseBase> line = GetFrontLineBases();
		if (line == null)
		{
			return null;
		}
		// Ranks bases by position along the camera's right axis, so the smallest dot product is
		// leftmost on screen; with no camera world +X is used. Returns null when no base is
		// unmanned.
		Vector3 screenRight = camera != null ? camera.transform.right : Vector3.right;
		DefenseBase best = null;
		float bestScore = float.MaxValue;
		foreach (DefenseBase candidate in line)
		{
			if (!IsUnmanned(candidate))
			{
				continue;
			}
			float score = Vector3.Dot(candidate.transform.position, screenRight);
			if (score < bestScore)
			{
				bestScore = score;
				best = candidate;
			}
		}
		return best;
	}

	public static bool IsUnmanned(DefenseBase defenseBase)
	{
		// Null counts as not unmanned, so list entries can be passed unchecked.
		return defenseBase != null && !defenseBase.IsOccupied && defenseBase.PlacedUnitCount == 0;
	}

	void AddUiTarget(Func<RectTransform> getRect)
	{
		// Getters past the third are dropped without notice.
		if (uiTargets.Count < MaxFrames)
		{
			uiTargets.Add(getRect);
		}
	}

	void AddWorldTarget(Vector3 point, float radius)
	{
		if (worldTargetCount >= MaxFrames)
		{
			return;
		}
		int index = worldTargetCount++;
		worldPoints[index] = point;
		ringRadii[index] = radius;
		// Rings are optional; point and radius are stored anyway so the screen arrow still
		// follows.
		if (rings[index] != null)
		{
			rings[index].SetCenter(point);
			rings[index].SetRadius(radius);
			rings[index].SetVisible(true);
		}
	}

	void RefreshFrontLineTargets()
	{
		// Recompute every frame: a placement can change which bases are
		// still unmanned.
		ClearWorldTargets();
		// With a focus set every other base is skipped, so a focused base that becomes manned
		// leaves no ring at all. Unmanned bases beyond three are dropped by AddWorldTarget.
		foreach (DefenseBase defenseBase in trackedFrontLine)
		{
			if (frontLineFocus != null && defenseBase != frontLineFocus)
			{
				continue;
			}
			if (IsUnmanned(defenseBase))
			{
				AddWorldTarget(defenseBase.transform.position, BaseRingRadius);
			}
		}
	}

	void LateUpdate()
	{
		// Unscaled time keeps the pulse running while paused or sped up. pulse runs 0 to 1, so
		// alpha runs 0.35 to 1 (0.675 at pulse 0.5), and bob swings ±12 units at three quarters of
		// the pulse rate.
		float t = Time.unscaledTime;
		float pulse = (Mathf.Sin(t * PulseSpeed) + 1f) * 0.5f;
		float alpha = Mathf.Lerp(MinAlpha, 1f, pulse);
		float bob = Mathf.Sin(t * PulseSpeed * 0.75f) * ArrowBob;
		Color color = theme != null ? theme.ActionColor : new Color(1f, 0.25f, 0.75f, 1f);

		for (int i = 0; i < MaxFrames; i++)
		{
			// Calls each getter every frame; a null rect or one inactive in the hierarchy hides
			// that slot's frame and arrow.
			RectTransform target = i < uiTargets.Count ? uiTargets[i]() : null;
			bool active = target != null && target.gameObject.activeInHierarchy;
			frames[i].gameObject.SetActive(active);
			frameArrows[i].gameObject.SetActive(active);
			if (active)
			{
				PlaceFrame(i, target, color, alpha, bob);
			}
		}

		// Runs before the world loop so the rings match this frame's unmanned bases.
		if (trackedFrontLine != null)
		{
			RefreshFrontLineTargets();
		}
		for (int i = 0; i < MaxFrames; i++)
		{
			UpdateWorldTarget(i, color, alpha, pulse, bob);
		}
	}

	void PlaceFrame(int index, RectTransform target, Color color, float alpha, float bob)
	{
		// corners[0] is bottom-left and corners[2] top-right; ToLocal converts them as screen
		// points with no camera.
		target.GetWorldCorners(corners);
		Vector2 lower;
		Vector2 upper;
		if (!ToLocal(corners[0], out lower) || !ToLocal(corners[2], out upper))
		{
			frames[index].gameObject.SetActive(false);
			frameArrows[index].gameObject.SetActive(false);
			return;
		}
		Vector2 center = (lower + upper) * 0.5f;
		Vector2 size = upper - lower;
		RectTransform frame = frames[index].rectTransform;
		frame.anchoredPosition = center;
		// The frame grows by FrameOutset on every side: an 80 by 40 target gets a 104 by 64 frame.
		frame.sizeDelta = size + Vector2.one * (FrameOutset * 2f);
		frames[index].color = UiRuntimeKit.WithAlpha(color, alpha);
		// Local y is measured from the canvas centre, so a target in the upper half gets its arrow
		// below it turned 90°, and otherwise above it turned -90°.
		bool above = center.y > 0f;
		// Centre-to-arrow distance: half the target height, the outset, the gap and half the
		// arrow, plus bob; a 40-high target gives 20 + 12 + 14 + 32 = 78 at bob 0.
		float distance = size.y * 0.5f + FrameOutset + ArrowGap + ArrowSize * 0.5f + bob;
		RectTransform arrow = frameArrows[index].rectTransform;
		arrow.anchoredPosition = center + new Vector2(0f, above ? -distance : distance);
		arrow.localEulerAngles = new Vector3(0f, 0f, above ? 90f : -90f);
		// The arrow keeps full alpha; only the frame pulses.
		frameArrows[index].color = color;
	}

	void UpdateWorldTarget(int index, Color color, float alpha, float pulse, float bob)
	{
		Image arrow = worldArrows[index];
		// Unused slots only hide the arrow; their rings were hidden by ClearWorldTargets.
		if (index >= worldTargetCount)
		{
			arrow.gameObject.SetActive(false);
			return;
		}
		AbilityRangeCircle ring = rings[index];
		if (ring != null)
		{
			ring.SetColor(UiRuntimeKit.WithAlpha(color, alpha));
			// The radius pulses up to 6% over base: 5.4 reaches about 5.72 at full pulse.
			ring.SetRadius(ringRadii[index] * (1f + pulse * 0.06f));
		}
		// The main camera may not exist yet when this is created; look it up
		// again until it does.
		if (worldCamera == null)
		{
			worldCamera = Camera.main;
		}
		bool visible = false;
		if (worldCamera != null)
		{
			// Aims 5 units above the point; z of zero or below means behind the camera, so the
			// arrow stays hidden.
			Vector3 screen = worldCamera.WorldToScreenPoint(worldPoints[index] + Vector3.up * WorldArrowHeight);
			if (screen.z > 0f && ToLocal(screen, out Vector2 local))
			{
				visible = true;
				// Raised by half its height plus bob so it sits above the projected point instead
				// of centred on it.
				arrow.rectTransform.anchoredPosition = local + new Vector2(0f, ArrowSize * 0.5f + bob);
				arrow.color = color;
			}
		}
		arrow.gameObject.SetActive(visible);
	}

	bool ToLocal(Vector3 screenPoint, out Vector2 local)
	{
		// A null camera is what the conversion takes for a ScreenSpaceOverlay canvas.
		return RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, null, out local);
	}

	void Build(Material ringMaterial)
	{
		GameObject canvasHost = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
		canvasHost.transform.SetParent(transform, false);
		canvas = canvasHost.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 210; // over everything, including opened panels
		UiRuntimeKit.SetupScaler(canvasHost.GetComponent<CanvasScaler>());
		canvasRect = (RectTransform)canvasHost.transform;

		// Prefers the button frame sprite, then the generic frame; with no theme the images get no
		// sprite.
		Sprite frameSprite = theme != null ? (theme.ButtonFrameSprite != null ? theme.ButtonFrameSprite : theme.FrameSprite) : null;
		Sprite arrowSprite = theme != null ? theme.ArrowIcon : null;
		for (int i = 0; i < MaxFrames; i++)
		{
			frames[i] = UiRuntimeKit.CreateImage("Frame" + i, canvasHost.transform, frameSprite, Color.white, false);
			// Scales the sprite's pixels per unit, which for a sliced sprite changes how wide its
			// border is drawn.
			frames[i].pixelsPerUnitMultiplier = FrameThickness;
			// Placeholder size; PlaceFrame resizes each frame to its target.
			Center(frames[i].rectTransform, Vector2.one * 100f);
			frameArrows[i] = UiRuntimeKit.CreateImage("Arrow" + i, canvasHost.transform, arrowSprite, Color.white, false);
			Center(frameArrows[i].rectTransform, Vector2.one * ArrowSize);
		}
		for (int i = 0; i < MaxFrames; i++)
		{
			worldArrows[i] = UiRuntimeKit.CreateImage("WorldArrow" + i, canvasHost.transform, arrowSprite, Color.white, false);
			Center(worldArrows[i].rectTransform, Vector2.one * ArrowSize);
			// World arrows keep this one fixed rotation, unlike frame arrows, which PlaceFrame
			// turns per target.
			worldArrows[i].rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
			if (ringMaterial != null)
			{
				// Created only when a material is given; every use of rings checks for null.
				rings[i] = AbilityRangeCircle.Create("TutorialRing" + i, transform, ringMaterial, RingWidth);
			}
		}
		if (ringMaterial == null && !isScreenOnly)
		{
			// No material in the data = ground rings silently vanish, which
			// looks like a tutorial bug. The UI frames above still show.
			Debug.LogWarning("[チュートリアル] Tutorial Data の Ground Ring Material が空なので、地面の輪を出せません(矢印だけ出します)。");
		}
	}

	static void Center(RectTransform rect, Vector2 size)
	{
		// Centred anchors and pivot make anchoredPosition an offset from the canvas centre, which
		// the above/below test in PlaceFrame relies on.
		rect.anchorMin = new Vector2(0.5f, 0.5f);
		rect.anchorMax = new Vector2(0.5f, 0.5f);
		rect.pivot = new Vector2(0.5f, 0.5f);
		rect.anchoredPosition = Vector2.zero;
		rect.sizeDelta = size;
	}
}
