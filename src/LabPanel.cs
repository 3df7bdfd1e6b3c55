/*
 * Runs the lab screen: a list of facility cards for the chosen category sits on the left, over a
 * full-screen image of the stage camera that can be hovered, clicked and dragged. OnEnable opens
 * the stage, picks a category and room from the last selection, builds cards and markers, and
 * subscribes to events that re-render them. Hover can come from the pointer over the image or from
 * a card, and a card hover takes priority until it ends. Every LateUpdate re-measures how far the
 * left window covers the image, shifts the camera to match and re-anchors the numbered markers to
 * their facilities.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 施設区画(ラボ)の画面。
/// 左の一覧(施設のカード)と、部屋の撮影台の絵でできている。
/// 絵の上を動かすと施設を指し、押すと施設の画面に入る。絵をなぞるとカメラを回す。
/// 分類のタブで一覧を切り替え、左上に今の分類と区画の名前を出す
/// </summary>
public class LabPanel : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler
{
    [Header("データ")]
    [Tooltip("ラボの施設の一覧(Assets/Data/Lab/FacilityCatalog)")]
    [SerializeField]
    private FacilityCatalog catalog;

    [Tooltip("色を取る UiTheme")]
    [SerializeField]
    private UiTheme theme;

    [Header("【HD-1】部屋")]
    [Tooltip("施設の部屋の撮影台(HomeScene の LabHideoutStage)")]
    [SerializeField]
    private LabHideoutStage stage;

    [Tooltip("撮影台のカメラの絵を貼る、画面いっぱいの画像")]
    [SerializeField]
    private RawImage view;

    [Header("名札(【FU-1】左の一覧のカード)")]
    [Tooltip("施設のカードを入れる親(一覧の窓の中。VerticalLayoutGroup が上から並べる)")]
    [SerializeField]
    private RectTransform rowContainer;

    [Tooltip("施設のカードの見本(非表示にしておき、施設の数だけ複製して使う)")]
    [SerializeField]
    private LabFacilityRowView rowTemplate;

    [Header("【FU-1】部屋の中の番号札と、一覧の窓")]
    [Tooltip("番号札を入れる親(view と同じ大きさにしておく。番号札は絵の中の位置に置く)")]
    [SerializeField]
    private RectTransform markerContainer;

    [Tooltip("番号札の見本(非表示にしておき、施設の数だけ複製して使う)")]
    [SerializeField]
    private LabBayMarker markerTemplate;

    [Tooltip("左の一覧の窓。この窓の右の端より左は「窓の下」として、番号札を隠し、絵の真ん中をずらす量にも使う")]
    [SerializeField]
    private RectTransform deckPanel;

    [Header("ボタン")]
    [SerializeField]
    private Button backButton;

    [Header("【FU-4】分類のタブ")]
    [Tooltip("分類を切り替えるタブ(並びは FacilityCategory の順:戦闘支援・部隊・補給・情報)。【LX-2】の部屋のタブから替えた")]
    [SerializeField]
    private Button[] categoryTabs = new Button[0];

    [Tooltip("左上の区画の名前(【FU-4】今の分類と、カメラが映している区画の名前に書き換える)")]
    [SerializeField]
    private TMP_Text roomLabel;

    [Header("【FU-1】窓の下で絵をずらす(仮置き)")]
    [Tooltip("一覧の画面の時に、絵の画角を何倍に広げるか(窓で狭くなった分、部屋を少し広く映す。仮置き)")]
    [SerializeField]
    [Range(1f, 1.5f)]
    private float viewFovScale = 1.15f;

    [Header("【HD-3】乗せた時(仮置き)")]
    [Tooltip("乗せた施設のカードと番号札を、何倍に大きくするか")]
    [SerializeField]
    [Min(1f)]
    private float hoverScale = 1.04f;

    /// <summary>
    /// Card pool that only grows; extra entries are deactivated rather than destroyed when a
    /// category has fewer facilities.
    /// </summary>
    private readonly List<LabFacilityRowView> rows = new List<LabFacilityRowView>();

    /// <summary>
    /// Marker pool kept in step with rows, index for index, so marker i and card i show the same
    /// facility.
    /// </summary>
    private readonly List<LabBayMarker> markers = new List<LabBayMarker>();

    /// <summary>
    /// Reused buffer for GetWorldCorners, so the per-frame measurement allocates no array.
    /// </summary>
    private readonly Vector3[] deckCorners = new Vector3[4];

    /// <summary>
    /// Right edge of the left window in image coordinates (0 to 1); points left of it are treated
    /// as under the window.
    /// </summary>
    private float deckEdge;

    private FacilityData hovered;

    /// <summary>
    /// True while a card is hovered; pointer moves and exits over the image then leave the hover
    /// alone.
    /// </summary>
    private bool hoverFromTag;

    private FacilityCategory currentCategory;

    private void OnEnable()
    {
        Loc.OnLanguageChanged += Render;
        GameEvents.OnMetaPointsChanged += HandlePointsChanged;
        GameEvents.OnInventoryChanged += Render;
        GameEvents.OnFacilityUpgraded += HandleFacilityUpgraded;
        GameEvents.OnLabHideoutTextureChanged += HandleTextureChanged;

        if (backButton != null)
        {
            backButton.onClick.AddListener(HandleBackClicked);
        }

        for (int i = 0; i < categoryTabs.Length; i++)
        {
            if (categoryTabs[i] != null)
            {
                // Tab order is taken as the enum order, and the copy per iteration gives each
                // lambda its own category.
                FacilityCategory category = (FacilityCategory)i;
                categoryTabs[i].onClick.AddListener(() => SelectCategory(category));
            }
        }

        // 前回見ていた施設があれば、その分類を出し、その施設がいる部屋を映す
        FacilityData current = LabSelection.Facility;
        // Without a stored facility, currentCategory keeps its previous value, so the screen
        // reopens on the last category.
        if (current != null)
        {
            currentCategory = FacilityService.GetCategory(current);
        }

        if (stage != null)
        {
            stage.Open();
            // Falls back to the first facility of the category; GetFirstFacility reads
            // currentCategory, so that must be set first.
            FacilityData target = current != null ? current : GetFirstFacility();
            if (target != null && stage.HasRoom(target.Room) && target.Room != stage.CurrentRoom)
            {
                stage.SetRoom(target.Room, false);
            }
            else
            {
                stage.LookOverview(false);
            }
            // Immediate is true only here, so on opening the camera jumps straight to the shifted
            // view.
            UpdateViewShift(true);
            // Applies the stage's current texture directly, since a change event raised before
            // subscribing would not reach this panel.
            HandleTextureChanged(stage.Texture);
        }

        // Rows must exist before Render, which only draws existing active cards, and before
        // PlaceMarkers, which counts them.
        BuildRows();
        Render();
        PlaceMarkers();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
        GameEvents.OnMetaPointsChanged -= HandlePointsChanged;
        GameEvents.OnInventoryChanged -= Render;
        GameEvents.OnFacilityUpgraded -= HandleFacilityUpgraded;
        GameEvents.OnLabHideoutTextureChanged -= HandleTextureChanged;

        if (backButton != null)
        {
            backButton.onClick.RemoveListener(HandleBackClicked);
        }

        for (int i = 0; i < categoryTabs.Length; i++)
        {
            if (categoryTabs[i] != null)
            {
                // The tab listeners are lambdas created in OnEnable and cannot be removed by
                // reference, so all of them are cleared.
                categoryTabs[i].onClick.RemoveAllListeners();
            }
        }

        // Clears hover before the stage closes so the stage's own highlight is reset too.
        hoverFromTag = false;
        SetHovered(null);

        if (stage != null)
        {
            stage.Close();
        }
    }

    /// <summary>
    /// 絵を動かした時は、その下に何があるか出す(自分で入れた IPointerMoveHandler から来る)。
    /// カードを乗せている時(SetTagHovered)は、そちらを優先するので出さない
    /// </summary>
    public void OnPointerMove(PointerEventData eventData)
    {
        if (!hoverFromTag)
        {
            SetHovered(PickFacility(eventData));
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!hoverFromTag)
        {
            SetHovered(null);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A release that ends a drag reports dragging, so turning the camera never opens a
        // facility.
        if (eventData.button != PointerEventData.InputButton.Left || eventData.dragging)
        {
            return;
        }

        FacilityData facility = PickFacility(eventData);
        if (facility != null)
        {
            OpenFacility(facility);
        }
    }

    /// <summary>
    /// なぞり始めた時は、指している施設を外す
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        hoverFromTag = false;
        SetHovered(null);
    }

    /// <summary>
    /// 絵をなぞった時は、マウスと同じ向きにカメラを回す
    /// (押して動かした時は施設の画面に入らない)
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (stage != null && stage.IsOpen)
        {
            stage.AddLook(eventData.delta);
        }
    }

    /// <summary>
    /// 施設の一覧からカードが乗せられた・離れた時(LabFacilityRowView から来る)
    /// </summary>
    public void SetTagHovered(FacilityData facility, bool isHovered)
    {
        // A null facility counts as leaving the card, so the pointer over the image takes hover
        // back.
        hoverFromTag = isHovered && facility != null;
        SetHovered(hoverFromTag ? facility : null);
        if (hoverFromTag)
        {
            // 一覧のカードで施設を指した時は、その施設がいる部屋に切り替える
            FollowRoom(facility);
        }
    }

    /// <summary>
    /// 画面上の点に立っている施設(画像を外れたら null)
    /// </summary>
    private FacilityData PickFacility(PointerEventData eventData)
    {
        if (stage == null || !stage.IsOpen || view == null || catalog == null)
        {
            return null;
        }

        // 窓のパーツは絵の上に重なっている。ポインタが触っている物がその窓(またはその中)なら指さない
        GameObject hitObject = eventData.pointerCurrentRaycast.gameObject;
        // UI from the left window lies over the image; a hit on it, or anything under it, picks
        // nothing.
        if (deckPanel != null && hitObject != null && hitObject.transform.IsChildOf(deckPanel))
        {
            return null;
        }

        // Falls back to the press camera when no enter camera is set; a null camera is what
        // RectTransformUtility expects for overlay canvases.
        Camera screenCamera = eventData.enterEventCamera != null ? eventData.enterEventCamera : eventData.pressEventCamera;

        // ローカル座標を絵の中の位置(0〜1)に直す
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(view.rectTransform, eventData.position, screenCamera, out Vector2 local))
        {
            return null;
        }
        Rect rect = view.rectTransform.rect;
        if (rect.width <= 0f || rect.height <= 0f)
        {
            return null;
        }
        // Example: rect xMin −960, width 1920, local.x 0 gives viewport.x (0 + 960) / 1920 = 0.5.
        Vector2 viewport = new Vector2((local.x - rect.xMin) / rect.width, (local.y - rect.yMin) / rect.height);

        // 窓の下(deckEdge より左)は絵の中にあるが、指さない
        if (viewport.x < deckEdge || !stage.TryPickStation(viewport, out string id))
        {
            return null;
        }
        // Linear search by Id across the whole catalog, not just the current category.
        foreach (FacilityData facility in catalog.Facilities)
        {
            if (facility != null && facility.Id == id)
            {
                return facility;
            }
        }
        return null;
    }

    private void SetHovered(FacilityData facility)
    {
        // Pointer moves call this every event, and the early return skips restyling when the
        // target is unchanged.
        if (hovered == facility)
        {
            return;
        }
        hovered = facility;
        if (stage != null)
        {
            stage.SetHovered(facility != null ? facility.Id : null);
        }
        foreach (LabFacilityRowView row in rows)
        {
            row.SetHovered(facility != null && row.Facility == facility, hoverScale);
        }
        foreach (LabBayMarker marker in markers)
        {
            marker.SetHovered(facility != null && marker.Facility == facility, hoverScale);
        }
    }

    private void LateUpdate()
    {
        // Measured every frame because the window edge and the camera can change without any event
        // reaching this panel.
        UpdateViewShift(false);
        PlaceMarkers();
    }

    /// <summary>
    /// 左の一覧の窓の右の端が絵の中のどこにあるかを測り、その端より右を見るようにずらす。
    /// 毎フレーム測り直す(開いた時だけ、カメラの位置をすぐ決め直す)
    /// </summary>
    private void UpdateViewShift(bool immediate)
    {
        deckEdge = 0f;
        if (deckPanel != null && view != null && deckPanel.gameObject.activeInHierarchy)
        {
            Rect rect = view.rectTransform.rect;
            if (rect.width > 0f)
            {
                // 窓の角は 左下・左上・右上・右下 の順。[2] が右上
                deckPanel.GetWorldCorners(deckCorners);
                // Example: view rect xMin −960, width 1920, window's right corner at local x −384
                // gives deckEdge (−384 + 960) / 1920 = 0.3.
                Vector3 localRight = view.rectTransform.InverseTransformPoint(deckCorners[2]);
                deckEdge = Mathf.Clamp01((localRight.x - rect.xMin) / rect.width);
            }
        }

        if (stage != null)
        {
            // 窓が絵に掛かっているうちは、絵の真ん中をずらし、画角を広げる
            stage.SetViewShift(deckEdge * 0.5f, deckEdge > 0f ? viewFovScale : 1f, immediate);
        }
    }

    /// <summary>
    /// 今見ている部屋(撮影台が無ければ Maintenance)
    /// </summary>
    private LabRoom CurrentRoom => stage != null ? stage.CurrentRoom : LabRoom.Maintenance;

    /// <summary>
    /// 今の分類で、一番上の施設(分類を切り替えた時に見る先)
    /// </summary>
    private FacilityData GetFirstFacility()
    {
        // Returns null for an empty category, which callers check before switching rooms.
        List<FacilityData> list = FacilityService.GetCategoryList(catalog, currentCategory);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// 分類のタブを押した時。一番上の施設があれば、その施設がいる部屋に切り替える
    /// </summary>
    private void SelectCategory(FacilityCategory category)
    {
        currentCategory = category;
        hoverFromTag = false;
        SetHovered(null);

        FacilityData target = GetFirstFacility();
        // The room is switched only when the first facility's room exists on the stage; otherwise
        // the camera stays where it is.
        if (stage != null && target != null && stage.HasRoom(target.Room))
        {
            stage.SetRoom(target.Room, false);
        }

        // Rebuilds cards and markers for the new category, then renders and places them the same
        // way OnEnable does.
        BuildRows();
        Render();
        PlaceMarkers();
    }

    /// <summary>
    /// 乗せた施設がいる部屋があって、今見ている部屋と違えば、その部屋に切り替える
    /// </summary>
    private void FollowRoom(FacilityData facility)
    {
        // Does nothing when the facility is already in the current room or its room is missing
        // from the stage.
        if (facility == null || stage == null || !stage.IsOpen || facility.Room == stage.CurrentRoom || !stage.HasRoom(facility.Room))
        {
            return;
        }
        stage.SetRoom(facility.Room, false);
        // The room changed, so the top-left label, which names the room, is redrawn.
        RenderTabs();
    }

    /// <summary>
    /// 分類のタブの光り方と、左上の区画の名前
    /// </summary>
    private void RenderTabs()
    {
        // Falls back to fixed colours when no theme is assigned.
        Color active = theme != null ? theme.AccentColor : Color.yellow;
        Color inactive = theme != null ? theme.InstrumentButtonColor : Color.gray;
        Color borderColor = theme != null ? theme.BackdropColor : Color.black;
        Color textColor = theme != null ? theme.TextColor : Color.white;
        for (int i = 0; i < categoryTabs.Length; i++)
        {
            if (categoryTabs[i] == null)
            {
                continue;
            }
            bool chosen = i == (int)currentCategory;
            if (categoryTabs[i].targetGraphic != null)
            {
                categoryTabs[i].targetGraphic.color = chosen ? active : inactive;
            }
            TMP_Text text = categoryTabs[i].GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                // The chosen tab's text takes the backdrop colour to contrast with the accent
                // background.
                text.color = chosen ? borderColor : textColor;
            }
        }

        if (roomLabel != null)
        {
            // 分類名と、カメラが映している区画の名前
            roomLabel.text = Loc.Get("lab.category_room", Loc.Get(FacilityService.GetCategoryKey(currentCategory)), Loc.Get(GetRoomLabelKey(CurrentRoom)));
        }
    }

    /// <summary>
    /// 部屋ごとの表示の名前のキー
    /// </summary>
    public static string GetRoomLabelKey(LabRoom room)
    {
        switch (room)
        {
            case LabRoom.Control:
                return "lab.room.control";
            case LabRoom.Hangar:
                return "lab.room.hangar";
            // Every room other than Control and Hangar shares the generic key.
            default:
                return "lab.room";
        }
    }

    /// <summary>
    /// 名札と番号札を作る。施設の数と同じだけ複製して置く
    /// </summary>
    private void BuildRows()
    {
        if (catalog == null)
        {
            return;
        }

        List<FacilityData> list = FacilityService.GetCategoryList(catalog, currentCategory);

        if (rowContainer != null && rowTemplate != null)
        {
            // Keeps the template hidden so it never shows as a card of its own.
            rowTemplate.gameObject.SetActive(false);
            while (rows.Count < list.Count)
            {
                LabFacilityRowView row = Instantiate(rowTemplate, rowContainer, false);
                // The name uses the pool index, so a reused card keeps its original name.
                row.name = $"Facility_{rows.Count}";
                rows.Add(row);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                bool inUse = i < list.Count;
                rows[i].gameObject.SetActive(inUse);
                if (inUse)
                {
                    rows[i].Setup(list[i], this);
                    // Numbers start at 1 and follow the category list order, matching the marker
                    // numbers.
                    rows[i].SetNumber(i + 1);
                }
            }
        }

        if (markerContainer != null && markerTemplate != null)
        {
            markerTemplate.gameObject.SetActive(false);
            while (markers.Count < list.Count)
            {
                LabBayMarker marker = Instantiate(markerTemplate, markerContainer, false);
                marker.name = $"Marker_{markers.Count}";
                markers.Add(marker);
            }
            for (int i = 0; i < markers.Count; i++)
            {
                if (i < list.Count)
                {
                    // Visibility of markers in use is left to PlaceMarkers, which shows only those
                    // inside the camera view.
                    markers[i].Setup(list[i], this, i + 1);
                }
                else
                {
                    markers[i].gameObject.SetActive(false);
                }
            }
        }
    }

    private void Render()
    {
        RenderTabs();

        Color fg = theme != null ? theme.AccentColor : Color.yellow;
        Color dim = theme != null ? theme.DisabledColor : Color.gray;
        Color subtext = theme != null ? theme.SubTextColor : Color.gray;
        Color warn = theme != null ? theme.DangerColor : Color.red;

        foreach (LabFacilityRowView row in rows)
        {
            // Cards beyond the current list are inactive and hold an older facility, so they are
            // skipped.
            if (row.gameObject.activeSelf)
            {
                row.Render(catalog, fg, dim, subtext, warn);
            }
        }
        foreach (LabBayMarker marker in markers)
        {
            marker.Render(fg, dim);
        }
    }

    /// <summary>
    /// 施設のいる、今の絵の中の位置に、番号札を置く。
    /// 画角の外や窓の下にいる施設の札は隠す
    /// </summary>
    private void PlaceMarkers()
    {
        int visible = 0;
        // Only markers with an index below the active card count belong to the current category;
        // the rest are hidden.
        foreach (LabFacilityRowView row in rows)
        {
            if (row.gameObject.activeSelf)
            {
                visible++;
            }
        }

        for (int i = 0; i < markers.Count; i++)
        {
            LabBayMarker marker = markers[i];
            bool show = false;
            if (i < visible && marker.Facility != null && stage != null && stage.IsOpen && stage.TryGetTagViewport(marker.Facility.Id, out Vector2 viewport)
                && viewport.x >= deckEdge && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f)
            {
                RectTransform markerRect = (RectTransform)marker.transform;
                // Equal min and max anchors at the viewport point, with a zero offset, pin the
                // marker to that point in markerContainer.
                markerRect.anchorMin = viewport;
                markerRect.anchorMax = viewport;
                markerRect.anchoredPosition = Vector2.zero;
                show = true;
            }
            if (marker.gameObject.activeSelf != show)
            {
                marker.gameObject.SetActive(show);
                // Hiding the marker of a pointer-hovered facility drops the hover; a hover coming
                // from a card is kept.
                if (!show && hovered == marker.Facility && !hoverFromTag)
                {
                    SetHovered(null);
                }
            }
        }
    }

    /// <summary>
    /// 画像を押したときは、選んだ施設の画面に入る
    /// </summary>
    public void OpenFacility(FacilityData facility)
    {
        // The selection is stored before the screen change, and OnEnable later reads it back to
        // restore the category and room.
        LabSelection.Select(facility);
        GameEvents.RaiseHomeScreenRequested(HomeScreenId.LabFacility);
    }

    private void HandleTextureChanged(RenderTexture texture)
    {
        if (view != null)
        {
            view.texture = texture;
            // The image is turned off while there is no texture.
            view.enabled = texture != null;
        }
    }

    private void HandlePointsChanged(int points)
    {
        Render();
    }

    private void HandleFacilityUpgraded(FacilityData facility)
    {
        Render();
    }

    private void HandleBackClicked()
    {
        GameEvents.RaiseHomeBackRequested();
    }
}
