/*
 * Turns hotkey presses and mouse clicks into ability uses through AbilityController. Update polls
 * the keyboard and calls RequestAbility, which checks pause, availability, cooldown and funds. An
 * untargeted ability is used at once; a targeted one stores targetingIndex. While targeting,
 * Update draws a range circle on the ground under the mouse and uses the ability on left click.
 * Right click, the same key again, lost availability, map targeting and any placement mode change
 * all cancel. Ground points come from a physics raycast, then MapTerrainHeight, then a flat plane.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// アビリティを使う操作を受け取る。キーを押してクリックするまでが1回の操作。
/// ・キー(既定は Z・X・C・V。アビリティの1番目・2番目…に対応する): 地面を指さないアビリティはその場で使う
/// ・キー → 地面へのクリック: 使う場所を決めてから使う
/// ・もう一度キー / 右クリック: やめる
///
/// 地面を調べるには、カメラから光線を伸ばして Raycast し、
/// 当たらなければ地形の面、それも無ければ決まった高さの平面で受ける。
/// </summary>
public class AbilityInput : MonoBehaviour
{
    [Header("参照")]
    [SerializeField] private AbilityController controller;

    [Tooltip("クリックの位置を調べるカメラ。空なら Main Camera を使う")]
    [SerializeField] private Camera targetCamera;

    [Header("キー")]
    [Tooltip("アビリティを使うキー。上から順に、アビリティの1番目・2番目…に対応する(仮置き:Z・X・C・V)。1〜9 と 0 は基地のテスト、WASD・Q・E・R はカメラが使っているので避ける")]
    [SerializeField] private Key[] hotkeys = new Key[] { Key.Z, Key.X, Key.C, Key.V };

    [Tooltip("光線が何にも当たらなかった時に使う、地面の高さ(m)")]
    [SerializeField] private float fallbackGroundHeight = 0f;

    [Header("地面を調べる")]
    [Tooltip("クリックした場所を調べる光線が当たる物(レイヤー)")]
    [SerializeField] private LayerMask groundMask = ~(1 << 2);  // Ignore Raycast(2) 以外

    [Tooltip("クリックした場所を調べる光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 300f;

    [Header("範囲の円")]
    [Tooltip("範囲の円を描くマテリアル(Particles/Unlit の半透明。AbilitySetup が入れる)")]
    [SerializeField] private Material rangeMaterial;

    [Tooltip("範囲の円の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float rangeLineWidth = 0.25f;

    [Tooltip("範囲の円の透明度(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float rangeAlpha = 0.9f;

    /// <summary>
    /// RequestAbility compares against this to toggle targeting off. Update only reads the mouse
    /// while it is 0 or more.
    /// </summary>
    private int targetingIndex = -1;
    /// <summary>
    /// A single circle, created in Awake and reused for every targeted ability.
    /// </summary>
    private AbilityRangeCircle preview;

    // UI(AbilityBar)が「どのアビリティを選んでいるか」を知るために公開する。
    // -1 は、選んでいない状態
    public int TargetingIndex => targetingIndex;

    /// <summary>
    /// 指定した番号のアビリティに割り当てている、キーの名前(画面に出す用)。
    /// 割り当てが無ければ空の文字列
    /// </summary>
    public string GetHotkeyLabel(int index)
    {
        if (hotkeys == null || index < 0 || index >= hotkeys.Length || hotkeys[index] == Key.None)
        {
            return string.Empty;
        }

        // Returns the Key enum name, such as "Z" for Key.Z.
        return hotkeys[index].ToString();
    }

    private void Awake()
    {
        if (targetCamera == null)
        {
            // Looked up only once. If it is still null, Update stops before any mouse handling, so
            // targeting can start but never completes.
            targetCamera = Camera.main;
        }

        if (controller == null)
        {
            // Only logs. Update and RequestAbility both return early while controller is null.
            Debug.LogError("[アビリティ] AbilityInput の Controller が未設定です。", this);
        }

        preview = AbilityRangeCircle.Create("AbilityRangePreview", transform, rangeMaterial, rangeLineWidth);
        preview.SetVisible(false);
    }

    private void OnEnable()
    {
        // Each subscription here is removed in OnDisable, so disabled instances receive no events.
        GameEvents.OnAbilityAvailabilityChanged += HandleAvailabilityChanged;
        GameEvents.OnPlacementModeChanged += HandlePlacementModeChanged;
        GameEvents.OnMapTargetingChanged += HandleMapTargetingChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnAbilityAvailabilityChanged -= HandleAvailabilityChanged;
        GameEvents.OnPlacementModeChanged -= HandlePlacementModeChanged;
        GameEvents.OnMapTargetingChanged -= HandleMapTargetingChanged;
        // Cancelling on disable hides the circle and raises a null targeting event so the UI does
        // not keep a stale selection.
        CancelTargeting();
    }

    /// <summary>
    /// アビリティを使うよう求める(キーで)。
    /// 地面を指さないアビリティはその場で使い、地面を指すアビリティは場所を選ぶ状態にする。
    /// 選んでいる最中のアビリティをもう一度求めると、選ぶのをやめる。
    /// </summary>
    public void RequestAbility(int index)
    {
        // A time scale of zero or less blocks requests from both keys and UI.
        if (Time.timeScale <= 0f || controller == null)
        {
            return;
        }

        if (index == targetingIndex)
        {
            // キーを打ち直したら、やめる
            CancelTargeting();
            return;
        }

        AbilityData ability = controller.GetAbility(index);
        if (ability == null)
        {
            return;
        }

        if (!controller.IsAvailable)
        {
            Notify(Loc.Get("msg.ability_unavailable"), SoundId.Error);
            return;
        }

        float remaining = controller.GetRemainingCooldown(index);
        if (remaining > 0f)
        {
            // Cooldown is rounded up for display, so 2.3 s remaining shows as 3.
            Notify(Loc.Get("msg.ability_cooldown", GetAbilityName(ability), Mathf.CeilToInt(remaining)), SoundId.Error);
            return;
        }

        if (!controller.CanAfford(index))
        {
            // Shows 0 funds when no EconomyManager instance exists.
            int funds = EconomyManager.Instance != null ? EconomyManager.Instance.Funds : 0;
            Notify(Loc.Get("msg.not_enough", ability.UseCost, funds), SoundId.Error);
            return;
        }

        if (!ability.NeedsTargetPoint)
        {
            // Ends any other ability's targeting first, so its circle is hidden and listeners are
            // told.
            CancelTargeting();

            // No target is needed, so Vector3.zero is passed. A message appears only on success.
            if (controller.TryUse(index, Vector3.zero))
            {
                Notify(Loc.Get("msg.ability_used", GetAbilityName(ability)));
            }

            return;
        }

        // 地面を指すアビリティは、使う場所を決めてから使う
        BeginTargeting(index, ability);
    }

    private void Update()
    {
        if (Time.timeScale <= 0f || controller == null)
        {
            return;
        }

        // キーが押されたら、対応するアビリティを使う(または選ぶ)
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && hotkeys != null)
        {
            for (int i = 0; i < hotkeys.Length; i++)
            {
                // Every key pressed this frame is handled in array order, so a later key decides
                // the final targeting state.
                if (hotkeys[i] != Key.None && keyboard[hotkeys[i]].wasPressedThisFrame)
                {
                    RequestAbility(i);
                }
            }
        }

        if (targetingIndex < 0)
        {
            return;
        }

        Mouse mouse = Mouse.current;
        // Without a mouse or camera, targeting stays on but cannot be confirmed or cancelled here.
        if (mouse == null || targetCamera == null)
        {
            return;
        }

        if (mouse.rightButton.wasPressedThisFrame)
        {
            CancelTargeting();
            return;
        }

        // ボタンの上でクリックしたのは、使う場所の指定ではない
        if ((EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            || !TryGetGroundPoint(mouse.position.ReadValue(), out Vector3 point))
        {
            // Hiding the circle and returning also drops a left click made over UI or off the
            // ground.
            preview.SetVisible(false);
            return;
        }

        AbilityData ability = controller.GetAbility(targetingIndex);

        preview.SetVisible(true);
        preview.SetCenter(point);
        // The radius is read again every frame rather than kept from BeginTargeting.
        preview.SetRadius(AbilityLevelService.GetStats(ability).Radius);

        if (mouse.leftButton.wasPressedThisFrame)
        {
            // Copied because CancelTargeting resets targetingIndex to −1 before TryUse runs.
            int index = targetingIndex;
            CancelTargeting();

            if (controller.TryUse(index, point))
            {
                Notify(Loc.Get("msg.ability_used", GetAbilityName(ability)));
            }
            else if (!controller.CanAfford(index))
            {
                int funds = EconomyManager.Instance != null ? EconomyManager.Instance.Funds : 0;
                Notify(Loc.Get("msg.not_enough", ability.UseCost, funds), SoundId.Error);
            }
        }
    }

    private void BeginTargeting(int index, AbilityData ability)
    {
        // The circle stays hidden here and is shown only when Update finds a ground point.
        targetingIndex = index;

        Color color = ability.EffectColor;
        // Uses the ability's colour, with alpha replaced by rangeAlpha.
        color.a = rangeAlpha;
        preview.SetColor(color);
        preview.SetRadius(AbilityLevelService.GetStats(ability).Radius);

        GameEvents.RaiseAbilityTargetingChanged(ability);
        GameEvents.RaiseSoundRequested(SoundId.Click);
    }

    public void CancelTargeting()
    {
        // The early return stops repeated cancels from raising duplicate null events.
        if (targetingIndex < 0)
        {
            return;
        }

        targetingIndex = -1;

        if (preview != null)
        {
            preview.SetVisible(false);
        }

        GameEvents.RaiseAbilityTargetingChanged(null);
    }

    private void HandleAvailabilityChanged(bool isAvailable)
    {
        if (!isAvailable)
        {
            CancelTargeting();
        }
    }

    // 地図で場所を指している間は、アビリティの場所選びをやめる
    private void HandleMapTargetingChanged(bool isTargeting)
    {
        if (isTargeting)
        {
            CancelTargeting();
        }
    }

    private void HandlePlacementModeChanged(PlacementMode mode, UnitData unit)
    {
        // Any mode change cancels, whatever mode or unit is passed.
        CancelTargeting();
    }

    private bool TryGetGroundPoint(Vector2 screenPosition, out Vector3 point)
    {
        Ray ray = targetCamera.ScreenPointToRay(screenPosition);

        // Trigger colliders are ignored, so only solid colliders on groundMask count.
        if (Physics.Raycast(ray, out RaycastHit hit, rayDistance, groundMask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }

        // 地形の実際の面で受ける
        if (MapTerrainHeight.Raycast(ray, rayDistance, out point))
        {
            return true;
        }

        // A horizontal plane at fallbackGroundHeight. Hits farther than rayDistance are rejected,
        // and rays pointing up or parallel to the plane miss it.
        Plane fallbackPlane = new Plane(Vector3.up, new Vector3(0f, fallbackGroundHeight, 0f));
        if (fallbackPlane.Raycast(ray, out float enter) && enter <= rayDistance)
        {
            point = ray.GetPoint(enter);
            return true;
        }

        // On failure the point is zero and the caller hides the circle.
        point = Vector3.zero;
        return false;
    }

    private static string GetAbilityName(AbilityData ability)
    {
        // Falls back to the raw Id when NameKey is null or empty.
        return !string.IsNullOrEmpty(ability.NameKey) ? Loc.Get(ability.NameKey) : ability.Id;
    }

    /// <summary>
    /// Logs the message, sends it to listeners as a placement message, and plays a sound only when
    /// one is given; success messages pass none.
    /// </summary>
    private void Notify(string message, SoundId? sound = null)
    {
        Debug.Log($"[アビリティ] {message}", this);
        GameEvents.RaisePlacementMessage(message);

        if (sound.HasValue)
        {
            GameEvents.RaiseSoundRequested(sound.Value);
        }
    }
}
