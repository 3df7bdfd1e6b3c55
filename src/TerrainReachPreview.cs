/*
 * While in placement mode with a unit selected and a terrain height map present, this raycasts
 * from the mouse each frame to find the base under the pointer. It draws a ring at that unit's
 * effective range around the base as a flat ribbon mesh. Each ring point is dropped onto the
 * terrain and colored by whether the base's deck height can see it. The mesh is rebuilt only when
 * the hovered base or unit changes. Mode changes and weather-range events clear drawnUnit to force
 * a rebuild, and Hide clears drawnBase so the next hover also rebuilds.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// 設置モードで、置き場が拠点の上にある時に、その拠点の射程を地面の上に線で描く。
/// 拠点を離せば消える。射程の中でも山の向こうに隠れる所は、色をくすませて見せる。
///
/// 線(アビリティの範囲の円と同じ線のマテリアル)で描く。
///
/// Hierarchy: TerrainReachPreview → ReachPreview(動的メッシュ)
/// </summary>
public class TerrainReachPreview : MonoBehaviour
{
    /// <summary>
    /// directions is also the ring's segment count: the mesh holds two vertices and six triangle
    /// indices per direction.
    /// </summary>
    [Tooltip("まわりを何方向に分けて調べるか。多いほどなめらかだが、計算が重くなる(拠点を変えた時だけ)")]
    [SerializeField, Min(16)] private int directions = 120;
    [Tooltip("線の太さ(m)")]
    [SerializeField, Min(0.05f)] private float lineWidth = 0.4f;
    [Tooltip("線を地面から浮かせる高さ(m)。地面に埋もれてちらつかないように")]
    [SerializeField, Min(0f)] private float heightOffset = 0.3f;
    [Tooltip("マウスの下の拠点を探す光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 300f;
    [Header("色")]
    [SerializeField] private Color normalColor = new Color(1f, 0.72f, 0.25f, 0.9f);
    [SerializeField] private Color blockedColor = new Color(0.55f, 0.58f, 0.62f, 0.35f);
    [Tooltip("線のマテリアル(頂点の色で色を付けるもの。アビリティの範囲の円と同じ AbilityLine)")]
    [SerializeField] private Material lineMaterial;
    [Tooltip("射程の強化の倍率を読むため(空なら、強化は入れない)")]
    [SerializeField] private MetaUpgradeData metaUpgradeData;

    private Camera targetCamera;
    private PlacementMode mode;
    private UnitData selectedUnit;
    // 同じ当たり判定を連続で見る時は、拠点を探し直さない
    private Collider lastCollider;
    private DefenseBase hoveredBase;
    /// <summary>
    /// drawnBase and drawnUnit record what the current mesh was built for; a null in either forces
    /// Build on the next shown frame.
    /// </summary>
    private DefenseBase drawnBase;
    private UnitData drawnUnit;
    private GameObject ribbon;
    private Mesh mesh;
    private Vector3[] vertices;
    private Color[] colors;

    private void OnEnable()
    {
        GameEvents.OnPlacementModeChanged += HandlePlacementModeChanged;
        GameEvents.OnWeatherRangeChanged += HandleWeatherRangeChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnPlacementModeChanged -= HandlePlacementModeChanged;
        GameEvents.OnWeatherRangeChanged -= HandleWeatherRangeChanged;
        Hide();
    }

    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }
    }

    private void HandlePlacementModeChanged(PlacementMode newMode, UnitData unit)
    {
        mode = newMode;
        selectedUnit = unit;
        // Clearing drawnUnit makes the next hovered frame rebuild, since a new unit can have a
        // different range even over the same base.
        drawnUnit = null;
    }

    private void HandleWeatherRangeChanged(float multiplier)
    {
        // 天気が変わったら描き直す
        drawnUnit = null;
    }

    private void Update()
    {
        // Any missing precondition hides the ring; Hide only deactivates the ribbon when it is
        // active, so repeated calls are cheap.
        if (mode != PlacementMode.Place || selectedUnit == null || MapTerrainHeight.Current == null)
        {
            Hide();
            return;
        }

        DefenseBase target = FindHoveredBase();
        if (target == null)
        {
            Hide();
            return;
        }

        // 同じ拠点・同じ兵種なら描き直さない(毎フレームは計算が重い)
        if (target != drawnBase || selectedUnit != drawnUnit)
        {
            Build(target, selectedUnit);
        }

        // The ribbon exists by this point: Hide leaves drawnBase null, so the first non-null
        // target always differs from it and runs Build.
        ribbon.SetActive(true);
    }

    // マウスの下に拠点がある時だけ、その拠点を返す
    private DefenseBase FindHoveredBase()
    {
        Mouse mouse = Mouse.current;
        // Camera.main is looked up lazily and kept; the lookup is retried while it is null.
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        if (mouse == null || targetCamera == null)
        {
            return null;
        }

        // UI の上にある時は、下の地面へ通さない
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            // The collider cache is left untouched here, so moving off the UI back onto the same
            // collider does not search again.
            return null;
        }

        if (!Physics.Raycast(targetCamera.ScreenPointToRay(mouse.position.ReadValue()), out RaycastHit hit, rayDistance))
        {
            lastCollider = null;
            hoveredBase = null;
            return null;
        }

        // GetComponentInParent runs only when the hit collider changes; a collider outside any
        // base caches null, so hovering bare terrain keeps returning null cheaply.
        if (hit.collider != lastCollider)
        {
            lastCollider = hit.collider;
            hoveredBase = hit.collider.GetComponentInParent<DefenseBase>();
        }

        return hoveredBase;
    }

    /// <summary>
    /// 今の兵種の射程(味方の実効値)。
    /// 強化 → 手持ちの武器 → 強化の倍率 → 天気 の順に掛ける
    /// </summary>
    private float RangeOf(UnitData unit)
    {
        // A unit without ally stats gets range 0, which collapses the ring onto the base.
        float range = unit.AllyStats != null ? unit.AllyStats.Range : 0f;

        if (metaUpgradeData != null)
        {
            var entry = SaveManager.Data.FindUpgrade(unit.Id);
            if (entry != null)
            {
                range *= metaUpgradeData.GetRangeMultiplier(entry.RangeLevel);
            }
        }

        // 持ち出す武器の射程(補正の倍率)。この兵種が武器を持てない時は変えない
        if (unit.CanEquipWeapon && RunState.ItemCatalog != null
            && WeaponEquipService.TryGetEquipped(unit.Id, out WeaponInstance instance))
        {
            WeaponEquipService.GetMultipliers(unit.Id, RunState.ItemCatalog, out var _, out var _, out float rangeMultiplier);
            range *= rangeMultiplier;
        }

        // Example: base range 20, upgrade multiplier 1.1, weapon 1.2, run buff 1 and weather 0.9
        // give 20 × 1.1 × 1.2 × 1 × 0.9 = 23.76.
        return range * RunBuffs.RangeMultiplier * WeatherRangeModifier.AllyMultiplier;
    }

    private void Build(DefenseBase target, UnitData unit)
    {
        drawnBase = target;
        drawnUnit = unit;
        EnsureRibbon();

        MapTerrainHeight terrain = MapTerrainHeight.Current;
        var basePosition = target.transform.position;
        basePosition.y = target.DeckY; // 山の中の拠点では、地面から下で計らない
        float range = RangeOf(unit);

        for (int i = 0; i < directions; i++)
        {
            // Example with 120 directions: i = 30 gives angle π/2 and direction (0, 0, 1), so that
            // point lies range metres along +Z from the base.
            float angle = (float)i / directions * Mathf.PI * 2f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 point = basePosition + direction * range;
            point.y = terrain.HeightAt(point.x, point.z);

            // Line of sight is tested from the deck-height base position to the ground point,
            // before the height offset is added.
            Color color = MapTerrainHeight.HasLineOfSight(basePosition, point) ? normalColor : blockedColor;
            Vector3 side = Vector3.up * heightOffset;

            // 帯幅の半分ずつ、内側と外側に広げて2本の点にする
            vertices[i * 2] = point - direction * (lineWidth * 0.5f) + side;
            // Even indices form the inner edge and odd indices the outer edge. With lineWidth 0.4,
            // each lies 0.2 m from the ring point, and both are then raised by heightOffset.
            vertices[i * 2 + 1] = point + direction * (lineWidth * 0.5f) + side;
            colors[i * 2] = color;
            colors[i * 2 + 1] = color;
        }

        mesh.vertices = vertices;
        mesh.colors = colors;
        // Bounds are recalculated because the world-space vertices move whenever the base or range
        // changes; stale bounds could cull the ribbon.
        mesh.RecalculateBounds();
    }

    // 帯のメッシュは拠点ごとに作り直さない(同じ数なら、頂点だけ変える)
    private void EnsureRibbon()
    {
        // The early exit applies only when the ribbon exists and the arrays already match
        // directions. Otherwise the arrays and triangles are rebuilt.
        if (ribbon != null && vertices != null && vertices.Length == directions * 2)
        {
            return;
        }

        if (ribbon == null)
        {
            ribbon = new GameObject("ReachPreview");
            ribbon.transform.SetParent(transform, false);
            ribbon.AddComponent<MeshFilter>();
            var meshRenderer = ribbon.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = lineMaterial;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            // マテリアルが無いと線の色が出ない。直し忘れたことが分かるように、教える
            if (lineMaterial == null)
            {
                Debug.LogWarning("[射程の表示] 線のマテリアルが未設定です(線がピンク色になります)。Tools → Defense → 雪山マップ → 拠点と道を並べる を押すと入れます。", this);
            }
        }

        // 頂点は世界の座標で入れるので、帯は原点に置く
        ribbon.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        ribbon.transform.localScale = Vector3.one;

        vertices = new Vector3[directions * 2];
        colors = new Color[directions * 2];

        var triangles = new int[directions * 6];
        for (int i = 0; i < directions; i++)
        {
            int a = i * 2;
            // The modulo wraps the last segment back to the first pair and closes the ring; with
            // 120 directions, i = 119 links indices 238/239 to 0/1.
            int b = ((i + 1) % directions) * 2;
            int t = i * 6;
            triangles[t] = a;
            triangles[t + 1] = b;
            triangles[t + 2] = a + 1;
            triangles[t + 3] = a + 1;
            triangles[t + 4] = b;
            triangles[t + 5] = b + 1;
        }

        if (mesh == null)
        {
            mesh = new Mesh { name = "ReachPreview" };
            mesh.MarkDynamic();
        }

        // Clear comes first so the old triangle list never refers past the end of a differently
        // sized vertex array while the new vertices are assigned.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.triangles = triangles;

        ribbon.GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    private void Hide()
    {
        if (ribbon != null && ribbon.activeSelf)
        {
            ribbon.SetActive(false);
        }

        // Clearing drawnBase makes the next hover rebuild, even over the same base.
        drawnBase = null;
    }
}
