/*
 * Builds glowing floor arrows once at Start, then fades them in while the wave phase is Prepare
 * and out in any other phase. When the map has enemy entry points, each entry gets arrows along
 * the road to its nearest base on the grid's first line. If no road is found, it gets a straight
 * row along its forward direction instead, and only entries named in the latest entries-chosen
 * event show their arrows and brighten their lights. Without entry points, straight rows run from
 * the spawn point toward each first-line base. Update eases one shared visibility value, and Apply
 * turns it into per-arrow wave brightness and light intensity.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敵が来る道の光。
///
/// 準備の間、敵の入口から最前線の拠点へ向かう道に床の矢印を並べ、流れる光で見せる。
/// 入口の灯りも明るくする。敵が出てくる入口が選ばれた時は、その入口の矢印と灯りだけを出す。
/// </summary>
public class EnemyApproachGuide : MonoBehaviour
{
    [Header("矢印の形")]
    [Tooltip("床に描く矢印の形(+Z が進む向き)。CarrierEnemyEntryBuilder が作る")]
    [SerializeField] private Mesh chevronMesh;
    [Tooltip("矢印のマテリアル(足し算で光る半透明)。CarrierEnemyEntryBuilder が作る")]
    [SerializeField] private Material chevronMaterial;
    [Tooltip("矢印の色(明るさ込み)。仮置き")]
    [SerializeField] [ColorUsage(false, true)] private Color color = new Color(2.2f, 0.3f, 0.15f, 1f);
    [Header("入口の灯り")]
    [Tooltip("準備の間だけ明るくする、入口の灯り(警告灯など)。CarrierEnemyEntryBuilder が入れる")]
    [SerializeField] private Light[] entryLights;
    [Header("並べ方")]
    [Tooltip("矢印の間隔(m)。仮置き")]
    [SerializeField] [Min(0.5f)] private float spacing = 3.2f;
    [Tooltip("敵の出る所から、最初の矢印までの距離(m)。仮置き")]
    [SerializeField] [Min(0f)] private float startOffset = 1.5f;
    [Tooltip("最前線の拠点の、何 m 手前で矢印を止めるか(拠点の台に重ならないように)。仮置き")]
    [SerializeField] [Min(0f)] private float stopBeforeBase = 10f;
    [Tooltip("床からの高さ(m)。床に埋もれてちらつかないように、少しだけ浮かせる")]
    [SerializeField] [Min(0f)] private float heightAboveGround = 0.06f;
    [Header("動き")]
    [Tooltip("光が流れる速さ(1秒あたり、何本ぶん進むか)。仮置き")]
    [SerializeField] [Min(0f)] private float flowSpeed = 4f;
    [Tooltip("光の波1つの長さ(矢印の本数)。仮置き")]
    [SerializeField] [Min(1f)] private float waveLength = 7f;
    [Tooltip("一番暗い時の明るさ(0〜1)。0 だと、光の波の間で矢印が見えなくなる。仮置き")]
    [SerializeField] [Range(0f, 1f)] private float minBrightness = 0.25f;
    [Tooltip("出す・消す時に、かける時間(秒)。仮置き")]
    [SerializeField] [Min(0.05f)] private float fadeSeconds = 0.8f;
    [Tooltip("準備の間に、灯りを何倍の明るさにするか。仮置き")]
    [SerializeField] [Min(1f)] private float prepareLightMultiplier = 1.8f;

    /// <summary>
    /// Cached ID so Apply can set each arrow's color through a MaterialPropertyBlock while all
    /// arrows share one material.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private float[] baseIntensities;
    private MaterialPropertyBlock block;
    private float visibility; // 光の出具合（0=消えている/1=出ている）
    /// <summary>
    /// Set only by phase changes: true during Prepare, false for any other phase.
    /// </summary>
    private bool showing;
    /// <summary>
    /// Apply skips the arrow loop until a build finishes, but it still updates the lights.
    /// </summary>
    private bool built;

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnEnemyEntriesChosen += HandleEnemyEntriesChosen;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnEnemyEntriesChosen -= HandleEnemyEntriesChosen;
    }

    private void HandleEnemyEntriesChosen(IReadOnlyList<EnemyEntryPoint> entries, int waveNumber)
    {
        // Each event replaces the previous set, and null entries are dropped. Until the first
        // event the set is empty, so entry arrows stay hidden and entry lights stay at base
        // intensity.
        activeEntries.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i] != null)
            {
                activeEntries.Add(entries[i]);
            }
        }
    }

    private void Start()
    {
        block = new MaterialPropertyBlock();
        // Intensities are captured once, before any scaling, so Apply always multiplies from the
        // original value instead of compounding.
        baseIntensities = new float[entryLights?.Length ?? 0];
        for (int i = 0; i < baseIntensities.Length; i++)
        {
            baseIntensities[i] = entryLights[i] != null ? entryLights[i].intensity : 0f;
        }
        BuildChevrons();
        // Runs once so renderers and lights start in the faded-out state before the first Update.
        Apply();
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        showing = phase == WavePhase.Prepare;
    }

    /// <summary>
    /// 矢印を並べる。マップに敵の入口があればその入口ごとに、なければ敵の出る所から
    /// 最前線の拠点へ向けてまっすぐ並べる。
    /// </summary>
    private void BuildChevrons()
    {
        MapContext map = MapContext.Current;
        // Entry points take priority; the straight rows below are used only when the map has none.
        if (chevronMesh != null && chevronMaterial != null && map != null && map.EnemyEntries != null && map.EnemyEntries.Count > 0)
        {
            BuildEntryChevrons(map.EnemyEntries);
            return;
        }
        if (chevronMesh == null || chevronMaterial == null || map == null || map.Grid == null || map.EnemySpawnPoint == null
            || map.Grid.Lines.Count == 0 || map.Grid.Lines[0] == null)
        {
            Debug.LogWarning("[敵の来る道] 矢印の形・マテリアル、または MapContext(拠点・敵の出る所)が足りないので、矢印を出しません。", this);
            return;
        }
        Vector3 spawnPoint = map.EnemySpawnPoint.position;
        foreach (DefenseBase defenseBase in map.Grid.Lines[0].Bases)
        {
            if (defenseBase == null)
            {
                continue;
            }
            Vector3 baseCenter = defenseBase.transform.position;
            // Each row starts at the spawn point's Z but the base's X, so it runs along Z only;
            // e.g. spawn z=0, base z=40, startOffset 1.5 and stopBeforeBase 10 give rayLength
            // 40-10-1.5 = 28.5.
            Vector3 rayFrom = new Vector3(baseCenter.x, spawnPoint.y + heightAboveGround, spawnPoint.z);
            Vector3 toward = new Vector3(baseCenter.x, spawnPoint.y + heightAboveGround, baseCenter.z) - rayFrom;
            float rayLength = toward.magnitude - stopBeforeBase - startOffset;
            if (rayLength <= 0f)
            {
                continue;
            }
            toward.Normalize();
            // With rayLength 28.5 and spacing 3.2, floor(8.9)+1 = 9 arrows, the last at 1.5+8*3.2
            // = 27.1 m, short of the 30 m stop point.
            int count = Mathf.FloorToInt(rayLength / spacing) + 1;
            Quaternion rotation = Quaternion.LookRotation(toward, Vector3.up);
            for (int i = 0; i < count; i++)
            {
                // A null entry makes IsEntryActive true, so these rows ignore the chosen-entries
                // filter.
                AddChevron($"Chevron_{defenseBase.name}_{i}", rayFrom + toward * (startOffset + i * spacing), rotation, i, null);
            }
        }
        built = true;
    }

    /// <summary>
    /// 敵の入口（EnemyEntryPoint）ごとに、最前線の拠点までの道に沿って矢印を並べる。
    /// 道を見つけられない入口は、入口の向きに PreviewLength の長さだけ並べる。
    /// </summary>
    private void BuildEntryChevrons(EnemyEntrySet entrySet)
    {
        IReadOnlyList<EnemyEntryPoint> entries = entrySet.Entries;
        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            EnemyEntryPoint entry = entries[entryIndex];
            if (entry == null)
            {
                continue;
            }
            // On a road path the lights are registered and the straight row is skipped; an entry
            // whose forward is vertical gets neither arrows nor lights.
            if (TryBuildRoadChevrons(entry))
            {
                AddEntryLights(entry);
                continue;
            }
            Vector3 start = entry.transform.position;
            Vector3 dir = entry.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                continue;
            }
            dir.Normalize();
            // PreviewLength is measured from the entry, so removing startOffset leaves the stretch
            // that holds arrows; e.g. 20 m with offset 1.5 and spacing 3.2 gives floor(5.78)+1 = 6
            // arrows.
            float length = entry.PreviewLength - startOffset;
            int chevronCount = length > 0f ? Mathf.FloorToInt(length / spacing) + 1 : 0;
            for (int i = 0; i < chevronCount; i++)
            {
                float distance = startOffset + i * spacing;
                Vector3 position = OnGround(start + dir * distance, start.y);
                // A second point half a metre ahead, also snapped to the terrain, tilts each arrow
                // to follow the slope.
                Vector3 ahead = OnGround(start + dir * (distance + 0.5f), start.y);
                Quaternion rotation = Quaternion.LookRotation(ahead - position, Vector3.up);
                AddChevron($"Chevron_{entry.name}_{i}", position + Vector3.up * heightAboveGround, rotation, i, entry);
            }
            AddEntryLights(entry);
        }
        built = true;
    }

    private void AddEntryLights(EnemyEntryPoint entry)
    {
        if (entry.Lights == null)
        {
            return;
        }
        foreach (Light light in entry.Lights)
        {
            if (light != null)
            {
                // The intensity at registration becomes the base that Apply scales.
                entryPointLights.Add((light, light.intensity, entry));
            }
        }
    }

    /// <summary>入口から一番近い最前線の拠点までの道に沿って、矢印を並べる。1 本も並べられなかった時は false。</summary>
    private bool TryBuildRoadChevrons(EnemyEntryPoint entry)
    {
        RoadNetwork roads = RoadNetwork.Current;
        MapContext map = MapContext.Current;
        if (roads == null || map == null || map.Grid == null || map.Grid.Lines.Count == 0 || map.Grid.Lines[0] == null)
        {
            return false;
        }
        Vector3 entryPosition = entry.transform.position;
        DefenseBase target = null;
        float shortest = float.MaxValue;
        foreach (DefenseBase defenseBase in map.Grid.Lines[0].Bases)
        {
            // Picks the base with the shortest road distance, not the straight-line distance;
            // bases the road network gives no distance for are skipped.
            if (defenseBase != null && roads.TryGetRoadDistance(entryPosition, defenseBase, out float distance) && distance < shortest)
            {
                shortest = distance;
                target = defenseBase;
            }
        }
        // roadPath is a reused list filled by TryGetShortestPath; fewer than two points leave no
        // segment to walk.
        if (target == null || !roads.TryGetShortestPath(entryPosition, target, roadPath) || roadPath.Count < 2)
        {
            return false;
        }
        float roadLength = 0f;
        for (int i = 1; i < roadPath.Count; i++)
        {
            roadLength += Vector3.Distance(roadPath[i - 1], roadPath[i]);
        }

        // Arrows go from startOffset to roadLength - stopBeforeBase along the polyline; e.g. a 50
        // m path with 1.5, 3.2 and 10 places them at 1.5, 4.7, and so on up to 39.9 m.
        float lastS = roadLength - stopBeforeBase;
        int chevronIndex = 0;
        int segment = 1;
        float accumulated = 0f;
        for (float distance = startOffset; distance <= lastS; distance += spacing)
        {
            // Distances only grow, so the segment cursor only moves forward; it stops at the last
            // segment, where t is clamped, so no index runs past the path.
            while (segment < roadPath.Count - 1 && accumulated + Vector3.Distance(roadPath[segment - 1], roadPath[segment]) < distance)
            {
                accumulated += Vector3.Distance(roadPath[segment - 1], roadPath[segment]);
                segment++;
            }
            Vector3 from = roadPath[segment - 1];
            Vector3 to = roadPath[segment];
            float segmentLength = Vector3.Distance(from, to);
            // A near-zero segment gives t = 0, and the direction check below then skips that arrow
            // without advancing chevronIndex.
            float t = segmentLength > 0.001f ? Mathf.Clamp01((distance - accumulated) / segmentLength) : 0f;
            Vector3 position = Vector3.Lerp(from, to, t);
            Vector3 direction = to - from;
            if (direction.sqrMagnitude < 0.0001f)
            {
                continue;
            }
            AddChevron($"Chevron_{entry.name}_{chevronIndex}", position + Vector3.up * heightAboveGround, Quaternion.LookRotation(direction, Vector3.up), chevronIndex, entry);
            // chevronIndex counts only placed arrows, so the wave phase stays continuous along the
            // road.
            chevronIndex++;
        }
        return chevronIndex > 0;
    }

    private static Vector3 OnGround(Vector3 point, float fallbackY)
    {
        // Uses the terrain height when MapTerrainHeight finds one, otherwise the given fallback
        // height.
        point.y = MapTerrainHeight.TryGetHeight(point, out float height) ? height : fallbackY;
        return point;
    }

    private void AddChevron(string objectName, Vector3 position, Quaternion rotation, int index, EnemyEntryPoint entry)
    {
        GameObject chevronObject = new GameObject(objectName);
        chevronObject.transform.SetParent(transform, true);
        chevronObject.transform.SetPositionAndRotation(position, rotation);
        chevronObject.AddComponent<MeshFilter>().sharedMesh = chevronMesh;
        MeshRenderer meshRenderer = chevronObject.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = chevronMaterial;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        // The index drives the wave phase and the entry drives the chosen-entries filter in Apply.
        chevrons.Add((meshRenderer, index, entry));
    }

    private readonly List<(MeshRenderer renderer, int index, EnemyEntryPoint entry)> chevrons = new List<(MeshRenderer, int, EnemyEntryPoint)>();
    private readonly List<(Light light, float baseIntensity, EnemyEntryPoint entry)> entryPointLights = new List<(Light, float, EnemyEntryPoint)>();
    private readonly HashSet<EnemyEntryPoint> activeEntries = new HashSet<EnemyEntryPoint>();
    private readonly List<Vector3> roadPath = new List<Vector3>();

    private bool IsEntryActive(EnemyEntryPoint entry)
    {
        // Arrows with no entry, the straight spawn rows, always count as active.
        return entry == null || activeEntries.Contains(entry);
    }

    private void Update()
    {
        float target = showing ? 1f : 0f;
        // Moves at most 1/fadeSeconds per second, so a full fade takes fadeSeconds; with 0.8 s
        // that is 1.25 per second.
        visibility = Mathf.MoveTowards(visibility, target, Time.deltaTime / fadeSeconds);
        Apply();
    }

    private void Apply()
    {
        if (built)
        {
            // Once visibility is near zero, every renderer is disabled, so fully faded arrows are
            // not drawn.
            bool shown = visibility > 0.001f;
            for (int i = 0; i < chevrons.Count; i++)
            {
                (MeshRenderer meshRenderer, int chevronIndex, EnemyEntryPoint entry) = chevrons[i];
                bool shownChevron = shown && IsEntryActive(entry);
                meshRenderer.enabled = shownChevron;
                if (shownChevron)
                {
                    // The phase moves one arrow per flowSpeed step and shifts by one per index;
                    // with 4 and 7, a bright crest passes 4 arrows a second and repeats every 7
                    // arrows.
                    float phase = (Time.time * flowSpeed - chevronIndex) / waveLength;
                    float wave = 0.5f + 0.5f * Mathf.Cos(phase * Mathf.PI * 2f);
                    // Squaring the cosine narrows the bright part, and brightness never drops
                    // below minBrightness; e.g. 0.25 at the trough and 1 at the crest.
                    float wavePower = Mathf.Lerp(minBrightness, 1f, wave * wave);
                    Color meshColor = color;
                    // Wave brightness and fade are both written into alpha, while RGB stays the
                    // configured color.
                    meshColor.a = wavePower * visibility;
                    block.SetColor(BaseColorId, meshColor);
                    meshRenderer.SetPropertyBlock(block);
                }
            }
        }
        // 入口の灯りは、光の出具合に合わせて明るくする
        for (int i = 0; i < baseIntensities.Length; i++)
        {
            if (entryLights[i] != null)
            {
                // Scales from base at visibility 0 up to base times prepareLightMultiplier at 1;
                // e.g. base 2 with 1.8 reaches 3.6.
                entryLights[i].intensity = baseIntensities[i] * Mathf.Lerp(1f, prepareLightMultiplier, visibility);
            }
        }
        for (int i = 0; i < entryPointLights.Count; i++)
        {
            (Light light, float baseIntensity, EnemyEntryPoint entry) = entryPointLights[i];
            if (light != null)
            {
                // Lights of entries that were not chosen stay at their base intensity instead of
                // brightening.
                float shownLight = IsEntryActive(entry) ? visibility : 0f;
                light.intensity = baseIntensity * Mathf.Lerp(1f, prepareLightMultiplier, shownLight);
            }
        }
    }
}
