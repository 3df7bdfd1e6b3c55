/*
 * Keeps one base's durability, its unit slots and the geometry of its raised deck, and lists
 * itself in a shared static list while enabled. Damage goes through TakeDamage, which applies an
 * optional floor, recolors the body, raises events and calls Occupy at zero. Occupy kills the
 * living slot units, and a later call to DefectFallenUnits turns the bodies left behind into
 * enemies and empties the slots. Awake sizes the slot arrays from slotAnchors, so the slot methods
 * need Awake to have run. Stair and deck queries work in a local frame that uses position and
 * rotation only, with local Z as the stair axis.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// プレイヤーが守る基地。耐久が 0 になると占領され、元には戻らない。
///
/// 敵が狙う点は中央のコア(<see cref="DefenseCore"/>・インスペクタで割り当てる)。
/// コアを置き忘れていたら、基地の位置そのものを狙う(以前と同じ)。
///
/// 基地は台の上に建ち、敵は階段を上って台に乗る。台と階段の寸法は、Transform の位置を原点として
/// Inspector で距離として持つ。基地の Transform を回すと、台と階段も一緒に回る。
///
/// 味方ユニットは <see cref="slotAnchors"/> の位置に置ける。倒れた味方の体は、撤去しないまま占領されると敵化する。
/// </summary>
public class DefenseBase : MonoBehaviour
{
    [Header("防衛コア(11-0g)")]
    [Tooltip("敵が狙う、基地の中央のコア。空だと、基地の位置そのものを狙う(以前と同じ動き)")]
    [SerializeField] private DefenseCore core;

    [Header("色の表示(白箱での確認用)")]
    [Tooltip("色を変える対象の見た目(Body の MeshRenderer)")]
    [SerializeField] private Renderer bodyRenderer;
    [SerializeField] private Color normalColor = new Color(0.3f, 0.7f, 1f);
    [SerializeField] private Color damagedColor = Color.yellow;
    [SerializeField] private Color occupiedColor = Color.red;

    [Header("耐久")]
    [Tooltip("最大耐久(仮置き:100)。基地ごとに変えられるよう、Config ではなくここに持つ")]
    [SerializeField] [Min(1)] private int maxDurability = 100;

    [Header("ユニット配置用の目印")]
    [Tooltip("1基地につきユニットを3体まで置ける。その3つの位置")]
    [SerializeField] private Transform[] slotAnchors = new Transform[3];

    [Header("階段と台(11-0k)")]
    [Tooltip("台の中心から、階段の上の端(台の縁)までの距離")]
    [SerializeField] [Min(0f)] private float stairTopDistance = 4f;
    [Tooltip("台の中心から、階段の下の端(地面)までの距離")]
    [SerializeField] [Min(0f)] private float stairBottomDistance = 6.4f;
    [Tooltip("階段の幅の半分")]
    [SerializeField] [Min(0f)] private float stairHalfWidth = 1.2f;
    [Tooltip("台の上の床の高さ(ルートから)")]
    [SerializeField] private float deckHeight = 0.707f;
    [Tooltip("台のまわりの地面の高さ(ルートから)")]
    [SerializeField] private float groundHeight = -1.47158f;
    [Tooltip("敵の通り道が、この半径に入ったら「台にぶつかる」とみなして、階段を通らせる")]
    [SerializeField] [Min(0f)] private float footprintRadius = 4.8f;

    [Tooltip("階段を上りきってから、コアへ向かってさらに進む距離。ここで止まってコアを撃つ")]
    [SerializeField] [Min(0f)] private float attackStandInset = 1f;

    [Tooltip("地面よりこれ以上高い所にいる敵は「台か階段の上にいる」とみなす")]
    [SerializeField] [Min(0f)] private float onDeckHeightThreshold = 0.3f;

    /// <summary>
    /// Shared by every instance. OnEnable adds an entry and OnDisable removes it, so a disabled
    /// base is not listed.
    /// </summary>
    private static readonly List<DefenseBase> activeBases = new List<DefenseBase>();

    private int currentDurability;
    private bool isOccupied;
    /// <summary>
    /// Indexed like slotAnchors. A slot holds a living unit, a fallen body or null, and only null
    /// counts as free.
    /// </summary>
    private Unit[] slotUnits;
    /// <summary>
    /// Stamps taken from placeCounter, where higher means more recent. Placing a unit stamps its
    /// slot, and a death that leaves a body stamps it again, so the latest fallen body is the one
    /// that died most recently.
    /// </summary>
    private int[] placeOrders;
    private int placeCounter;

    /// <summary>最大耐久</summary>
    public int MaxDurability => maxDurability;

    /// <summary>いまの耐久。0 で占領。</summary>
    public int CurrentDurability => currentDurability;

    /// <summary>占領済みか。占領されたら戻らない。</summary>
    public bool IsOccupied => isOccupied;

    /// <summary>敵が狙う点(コアの位置。コアを置いていないときは、基地の位置そのもの)。</summary>
    public Vector3 AttackPoint => core != null ? core.transform.position : transform.position;

    /// <summary>コアの当たりの半径(コアを置いていないときは 0)。</summary>
    public float AttackRadius => core != null ? core.HitRadius : 0f;

    /// <summary>有効になっている基地の一覧(有効化で登録し、無効化で外す)。</summary>
    public static IReadOnlyList<DefenseBase> ActiveBases => activeBases;

    /// <summary>台のまわりの地面の高さ(ワールド座標)</summary>
    public float GroundY => transform.position.y + groundHeight;

    /// <summary>台の上の床の高さ(ワールド座標)</summary>
    public float DeckY => transform.position.y + deckHeight;

    /// <summary>台が張り出す半径(Transform の位置から)。敵はこれより内側の通り道を通れず、階段を通る</summary>
    public float FootprintRadius => footprintRadius;

    /// <summary>
    /// この基地から見て、ワールド座標の点が階段の軸のどちら側にあるか(前なら +1、後ろなら -1。ちょうど中央なら +1)。
    /// </summary>
    public int GetSideFacing(Vector3 worldPoint)
    {
        // Only local Z is checked, so a point with z exactly 0 counts as the front side, +1.
        Vector3 local = ToLocal(worldPoint);
        return local.z >= 0f ? 1 : -1;
    }

    /// <summary>台から伸びる階段の、地面側の口(ワールド座標)</summary>
    public Vector3 GetStairBottom(int side) => PointOnStairAxis(side, stairBottomDistance, groundHeight);

    /// <summary>台から伸びる階段の、上側の端(ワールド座標)。台の縁に接する所</summary>
    public Vector3 GetStairTop(int side) => PointOnStairAxis(side, stairTopDistance, deckHeight);

    /// <summary>
    /// 階段を上りきったあと、コアを攻撃するためにさらに進んだ先(ワールド座標)。
    /// </summary>
    public Vector3 GetAttackStandPoint(int side)
    {
        // With the defaults 4 and 1 the stand point lies 3 units from the center along the stair
        // axis, at deck height. An inset larger than the top distance clamps the point to the
        // center.
        float distance = Mathf.Max(0f, stairTopDistance - attackStandInset);
        return PointOnStairAxis(side, distance, deckHeight);
    }

    /// <summary>この点は、いま階段の上にあるか(地面より onDeckHeightThreshold 以上高く、階段の幅と長さの中)</summary>
    public bool IsOnStairs(Vector3 worldPoint)
    {
        // The height check comes first, so a point below GroundY plus the threshold is on the
        // ground wherever it is horizontally.
        if (worldPoint.y < GroundY + onDeckHeightThreshold)
            return false;
        Vector3 local = ToLocal(worldPoint);
        // Taking the absolute Z covers the stairs on both sides. With the defaults a point counts
        // when |x| ≤ 1.2 and 4 ≤ |z| ≤ 6.4.
        float along = Mathf.Abs(local.z);
        return Mathf.Abs(local.x) <= stairHalfWidth && along >= stairTopDistance && along <= stairBottomDistance;
    }

    /// <summary>この点は、いま台か階段の上にあるか(地面より onDeckHeightThreshold 以上高く、水平に footprintRadius の中か階段の上)</summary>
    public bool IsOnWalkway(Vector3 worldPoint)
    {
        if (worldPoint.y < GroundY + onDeckHeightThreshold)
            return false;
        Vector3 local = ToLocal(worldPoint);
        // A circle test in local XZ, then the stair rectangle, so a raised point just outside the
        // radius still counts if it is on a stair.
        return local.x * local.x + local.z * local.z <= footprintRadius * footprintRadius || IsOnStairs(worldPoint);
    }

    /// <summary>
    /// 敵の通り道(from→to)が、台の半径に触れるか。触れるなら true と、基地の中心にいちばん近づく位置の割合(0〜1)を返す。
    /// </summary>
    public bool TryGetFootprintHit(Vector3 from, Vector3 to, out float t)
    {
        // Works only in XZ, so the heights of from, to and the center are ignored.
        t = 0f;
        Vector3 center = transform.position;
        float dx = to.x - from.x;
        float dz = to.z - from.z;
        float lenSq = dx * dx + dz * dz;

        // 始点と終点がほぼ同じなら、通り道としては扱わない
        if (lenSq < 0.0001f)
            return false;

        // Projects the center onto the segment as a fraction of its length, clamped to 0..1 so a
        // center past either end is measured from that endpoint. Example: from (0,0,-10) to
        // (0,0,10) with the center at the origin gives dz 20, lenSq 400 and proj 200/400 = 0.5;
        // the closest offset is (0,0), so it hits with t = 0.5.
        float proj = ((center.x - from.x) * dx + (center.z - from.z) * dz) / lenSq;
        float tBase = Mathf.Clamp01(proj);
        float baseX = from.x + dx * tBase - center.x;
        float baseZ = from.z + dz * tBase - center.z;

        // Squared distances avoid a square root. A path exactly at the radius still counts as a
        // hit.
        if (baseX * baseX + baseZ * baseZ > footprintRadius * footprintRadius)
            return false;

        t = tBase;
        return true;
    }

    /// <summary>ユニットを置く位置の目印の一覧</summary>
    public IReadOnlyList<Transform> SlotAnchors => slotAnchors;
    /// <summary>slotAnchors の個数(1基地につきユニットを置ける上限)</summary>
    public int SlotCount => slotAnchors.Length;

    /// <summary>いま Unit を置ける空き枠があるか</summary>
    public bool HasFreeSlot => FindFreeSlotIndex() >= 0;

    /// <summary>基地が占領されていなくて、空き枠も1つ以上あるか(<see cref="HasFreeSlot"/> だけでは、占領済みの基地にも置けるように見えてしまう)</summary>
    public bool CanPlaceUnit => !isOccupied && HasFreeSlot;

    /// <summary>基地に立っている味方ユニットの数(倒れたまま残っている体は含めない)</summary>
    public int PlacedUnitCount
    {
        get
        {
            int count = 0;
            for (int index = 0; index < slotUnits.Length; index++)
                if (slotUnits[index] != null && !slotUnits[index].IsDead)
                    count++;
            return count;
        }
    }

    /// <summary>この基地の生きている設置ユニットの中で、<paramref name="position"/> に水平距離で最も近いもの(いなければ null)</summary>
    public Unit FindNearestLivingUnit(Vector3 position)
    {
        Unit nearest = null;
        float nearestSqrDistance = float.MaxValue;
        for (int index = 0; index < slotUnits.Length; index++)
        {
            Unit unit = slotUnits[index];
            if (unit == null)
                continue;
            if (unit.IsDead)
                continue;
            float dx = unit.transform.position.x - position.x;
            float dz = unit.transform.position.z - position.z;
            float sqrDistance = dx * dx + dz * dz;
            // Strict less-than keeps the lower slot index when two units are equally close.
            if (sqrDistance < nearestSqrDistance)
            {
                nearestSqrDistance = sqrDistance;
                nearest = unit;
            }
        }
        return nearest;
    }

    /// <summary>倒れたまま残っている味方ユニットの数</summary>
    public int FallenUnitCount
    {
        get
        {
            int count = 0;
            for (int index = 0; index < slotUnits.Length; index++)
                if (slotUnits[index] != null && slotUnits[index].IsDead)
                    count++;
            return count;
        }
    }

    private void Awake()
    {
        currentDurability = maxDurability;
        // The arrays take their length from slotAnchors here; resizing the anchor array later does
        // not resize them.
        slotUnits = new Unit[slotAnchors.Length];
        placeOrders = new int[slotAnchors.Length];
        RefreshColor();

        if (core == null)
            Debug.LogWarning($"[基地] {name} の Core が未設定です。敵は基地の位置そのものを狙います。", this);
    }

    private void OnEnable()
    {
        // Paired with the unsubscribe in OnDisable, so a disabled base gets no death events.
        GameEvents.OnUnitDied += HandleUnitDied;
        // The guard keeps the shared list free of duplicates.
        if (!activeBases.Contains(this))
            activeBases.Add(this);
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
        activeBases.Remove(this);
    }

    /// <summary>敵の攻撃が当たったときに呼ぶ。0 になったら占領(以後は戻らない)</summary>
    public void TakeDamage(int damage)
    {
        // Occupied bases and zero or negative damage are ignored, so occupation can happen only
        // once.
        if (isOccupied || damage <= 0)
            return;

        // 保護の下限(最大耐久に対する割合)より下には減らさない
        int floor = GameEvents.BaseProtectFloorRatio > 0f
            ? Mathf.CeilToInt(maxDurability * GameEvents.BaseProtectFloorRatio)
            : 0;
        int newDurability = Mathf.Max(floor, currentDurability - damage);
        // すでに下限に達していれば変化なし
        if (newDurability >= currentDurability)
            return;
        // Example: at 30 with a floor of 25, damage 10 brings it to 25 and the reported damage
        // becomes 5.
        if (floor > 0)
            damage = currentDurability - newDurability; // 実際に減った分だけを表示と記録に出す

        currentDurability = newDurability;
        Debug.Log($"[基地] {name} が {damage} ダメージを受けた → 耐久 {currentDurability}/{maxDurability}", this);
        RefreshColor();
        GameEvents.RaiseBaseDamaged(this);
        GameEvents.RaiseDamageDealt(AttackPoint, damage, DamageTargetKind.StructureHit);

        // Occupy runs after the damage events, so listeners see the damage before the occupation.
        if (currentDurability == 0)
            Occupy();
    }

    /// <summary>占領されていないときだけ、最大耐久の割合ぶんを直して色を更新する</summary>
    public void Repair(float ratio)
    {
        if (isOccupied)
            return;
        // Rounds up, so any positive ratio adds at least 1. With max 100 a ratio of 0.2 adds 20,
        // capped at max.
        int add = Mathf.CeilToInt(maxDurability * ratio);
        currentDurability = Mathf.Min(maxDurability, currentDurability + add);
        RefreshColor();
    }

    /// <summary>
    /// 最初の空きスロットに味方ユニットを置く。空きがないか占領済みなら null。
    /// </summary>
    public Unit PlaceUnit(UnitData data)
    {
        // When no slot is free, FindFreeSlotIndex returns -1; IsSlotFree rejects that and the
        // result is null.
        return PlaceUnitAt(data, FindFreeSlotIndex());
    }

    /// <summary>そのスロットが空いていて、ユニットを置いてよいなら true</summary>
    public bool IsSlotFree(int index)
    {
        // A slot without an anchor is never free. A slot holding a fallen body stays taken until
        // the body is removed.
        return index >= 0 && index < slotUnits.Length && slotUnits[index] == null && slotAnchors[index] != null;
    }

    /// <summary>選んだスロットに味方ユニットを置く(置けないなら null)</summary>
    public Unit PlaceUnitAt(UnitData data, int index)
    {
        if (isOccupied || data == null || !data.HasModel)
            return null;
        if (!IsSlotFree(index))
            return null;

        // Spawns at the anchor's position with no rotation; the anchor's rotation is not used.
        Unit unit = Instantiate(data.GetSelectedPrefab(), slotAnchors[index].position, Quaternion.identity);
        unit.name = $"{data.Id}_{name}_slot{index + 1}";
        // A failed Initialize destroys the new instance, so nothing is left in the scene or in the
        // slot.
        if (!unit.Initialize(data, UnitForm.Ally))
        {
            Destroy(unit.gameObject);
            return null;
        }
        // 基地に置いた味方ユニットは、倒れても体を残しておき、撤去か占領まで外に出さない
        unit.LeaveBodyOnDeath();
        slotUnits[index] = unit;
        // 置いた順(撤去で「最後に置いたもの」を選ぶために使う)
        placeCounter++;
        placeOrders[index] = placeCounter;
        Debug.Log($"[基地] {name} のスロット{index + 1}に {data.Id} を配置しました({PlacedUnitCount}/{SlotCount})", this);
        return unit;
    }

    /// <summary>いちばん最近置いた生きている味方ユニットを1体、基地から撤去する。取り除いた <see cref="UnitData"/> を返す(倉庫へ戻すために使う)。1体もいなければ false</summary>
    public bool TryRemoveLastPlacedUnit(out UnitData removedData)
    {
        removedData = null;
        if (isOccupied)
            return false;
        // false selects living units, and the one with the highest stamp is removed.
        int index = FindLatestSlot(false);
        if (index < 0)
            return false;
        Unit unit = slotUnits[index];
        removedData = unit.Data;
        slotUnits[index] = null;
        unit.Remove();
        return true;
    }

    /// <summary>基地に残っている「倒れた味方ユニットの体」のうち、いちばん最近置いたものを撤去する(<see cref="UnitData"/> は返すので、倉庫へ戻せる)。なければ false。生きているユニットは撤去しない(<see cref="TryRemoveLastPlacedUnit"/>)。</summary>
    public bool TryRemoveFallenUnit(out UnitData removedData)
    {
        removedData = null;
        if (isOccupied)
            return false;
        // true selects bodies. Because a death stamps its slot again, this is the body that fell
        // most recently.
        int latest = FindLatestSlot(true);
        if (latest < 0)
            return false;
        Unit unit = slotUnits[latest];
        removedData = unit.Data;
        slotUnits[latest] = null;
        // Bodies go through ClearBody, while living units go through Remove.
        unit.ClearBody();
        Debug.Log($"[基地] {name} のスロット{latest + 1}の倒れた {removedData.Id} を撤去しました", this);
        return true;
    }

    /// <summary>スロット番号のユニットを返す(範囲外か空なら null)</summary>
    public Unit GetSlotUnit(int index)
    {
        if (index < 0 || index >= slotUnits.Length)
            return null;
        return slotUnits[index];
    }

    /// <summary>指定したスロットの、生きている味方ユニットを基地から撤去する。取り除いた <see cref="UnitData"/> を返す(倉庫へ戻すために使う)。生きている味方がいないなら false</summary>
    public bool TryRemoveUnitAt(int index, out UnitData removedData)
    {
        removedData = null;
        Unit unit = GetSlotUnit(index);
        // GetSlotUnit's null covers out-of-range and empty slots. Dead units are left to
        // TryRemoveFallenUnitAt.
        if (isOccupied || unit == null || unit.IsDead)
            return false;
        removedData = unit.Data;
        slotUnits[index] = null;
        unit.Remove();
        return true;
    }

    /// <summary>指定したスロットの、倒れた味方ユニットの体を基地から撤去する(<see cref="UnitData"/> は返すので、倉庫へ戻せる)</summary>
    public bool TryRemoveFallenUnitAt(int index, out UnitData removedData)
    {
        removedData = null;
        Unit unit = GetSlotUnit(index);
        // Only dead units pass here; living ones are handled by TryRemoveUnitAt.
        if (isOccupied || unit == null || !unit.IsDead)
            return false;
        removedData = unit.Data;
        slotUnits[index] = null;
        unit.ClearBody();
        Debug.Log($"[基地] {name} のスロット{index + 1}の倒れた {removedData.Id} を撤去しました", this);
        return true;
    }

    /// <summary><paramref name="fallen"/> のときは倒れた体の、それ以外のときは生きているユニットのスロットのうち、もっとも最近置いたもののインデックス。なければ -1</summary>
    private int FindLatestSlot(bool fallen)
    {
        int latest = -1;
        for (int index = 0; index < slotUnits.Length; index++)
        {
            if (slotUnits[index] == null || slotUnits[index].IsDead != fallen)
                continue;
            // Example: stamps 2, 5 and 3 on matching slots select index 1.
            if (latest < 0 || placeOrders[index] > placeOrders[latest])
                latest = index;
        }
        return latest;
    }

    /// <summary>
    /// Runs for every unit death in the game. Only a unit held in one of this base's slots changes
    /// anything.
    /// </summary>
    private void HandleUnitDied(Unit dead)
    {
        // 体を残すユニットは倒れたままスロットに残す。残さないユニットはスロットを空ける
        for (int index = 0; index < slotUnits.Length; index++)
        {
            if (slotUnits[index] != dead)
                continue;
            // A unit that keeps its body stays in its slot, still blocking it, and gets a new
            // stamp. Any other unit frees the slot.
            if (dead.LeavesBody)
            {
                // 倒れた順を置いた順として更新する
                placeCounter++;
                placeOrders[index] = placeCounter;
                Debug.Log($"[基地] {name} のスロット{index + 1}に、倒れた {dead.Data.Id} が残りました(撤去しないまま占領されると、次のウェーブで敵化します)", this);
            }
            else
            {
                slotUnits[index] = null;
            }
        }
    }

    private int FindFreeSlotIndex()
    {
        // Returns the first slot in index order that is empty and has an anchor, or -1.
        for (int index = 0; index < slotUnits.Length; index++)
            if (slotUnits[index] == null && slotAnchors[index] != null)
                return index;
        return -1;
    }

    private void Occupy()
    {
        // Set before RefreshColor so the occupied color is picked, and before the event so
        // listeners see IsOccupied as true.
        isOccupied = true;
        RefreshColor();
        Debug.Log($"[基地] {name} が占領されました", this);
        // Units killed here stay in their slots as bodies for DefectFallenUnits.
        KillUnitsInside();
        GameEvents.RaiseBaseOccupied(this);
    }

    // 占領と同時に、基地に置いた生きている味方ユニットを倒す。
    // すでに倒れている体はそのまま残り、<see cref="DefectFallenUnits"/> で扱う。
    private void KillUnitsInside()
    {
        for (int index = 0; index < slotUnits.Length; index++)
        {
            Unit unit = slotUnits[index];
            if (unit != null && !unit.IsDead)
                unit.Kill();
        }
    }

    /// <summary>
    /// 占領されていれば、基地に残っている「倒れた味方ユニットの体」を敵化する(<see cref="UnitForm.DefectedAlly"/> で出し直す)。
    /// スロットはすべて空になる。敵化した数を返す。占領されていなければ 0
    /// </summary>
    public int DefectFallenUnits()
    {
        if (!isOccupied)
            return 0;

        // 施設の効果で、倒れた味方の敵化を確率(効果値 / 100)で免れる。体ごとに判定する
        float defectResist = FacilityService.GetBattleBonus(FacilityEffect.DefectResist);
        // Example: an effect value of 30 gives a 0.3 chance per body. A value of 100 or more
        // always resists.
        float resistChance = defectResist <= 0f ? 0f : Mathf.Clamp01(defectResist / 100f);
        int defected = 0;
        int resisted = 0;
        for (int index = 0; index < slotUnits.Length; index++)
        {
            Unit fallenBody = slotUnits[index];
            // Every slot is emptied, even one whose unit is not dead; such a unit is only released
            // from the slot.
            slotUnits[index] = null;
            if (fallenBody == null || !fallenBody.IsDead)
                continue;

            UnitData data = fallenBody.Data;
            // Data and position are read before ClearBody, so the enemy appears where the body
            // lay.
            Vector3 position = fallenBody.transform.position;
            fallenBody.ClearBody();
            // 敵化を免れた体は、そのまま消える
            if (resistChance > 0f && Random.value < resistChance)
            {
                resisted++;
                continue;
            }
            // Bodies with no data or model are cleared but counted in neither total.
            if (data == null || !data.HasModel)
                continue;

            Unit enemyUnit = Instantiate(data.GetSelectedPrefab(), position, Quaternion.identity);
            enemyUnit.name = $"{data.Id}_Defected_{name}_slot{index + 1}";
            // Uses the ally's prefab and data but the defected form. A failed Initialize is
            // destroyed and not counted.
            if (!enemyUnit.Initialize(data, UnitForm.DefectedAlly))
            {
                Destroy(enemyUnit.gameObject);
                continue;
            }
            defected++;
        }
        if (defected > 0)
        {
            Debug.Log($"[基地] {name} の倒れた味方 {defected}体が、敵化しました", this);
            GameEvents.RaiseAlliesDefected(this, defected);
        }
        if (resisted > 0)
        {
            Debug.Log($"[基地] {name} の倒れた味方 {resisted}体が、同調中継室のおかげで敵にならずに済みました(確率 {resistChance:P0})", this);
            GameEvents.RaiseAlliesDefectResisted(this, resisted);
        }
        return defected;
    }

    private void RefreshColor()
    {
        if (bodyRenderer == null)
            return;
        Color color;
        if (isOccupied)
        {
            color = occupiedColor;
        }
        else
        {
            // 白箱: 耐久の減り具合で色を変える(ダメージ色→通常色)
            float t = (float)currentDurability / maxDurability;
            // The durability fraction is the blend weight: 100 of 100 gives the normal color, and
            // 50 gives the color halfway toward the damaged one.
            color = Color.Lerp(damagedColor, normalColor, t);
        }
        // Renderer.material gives this renderer its own material instance.
        bodyRenderer.material.color = color;
    }

    private Vector3 PointOnStairAxis(int side, float distance, float height)
    {
        // The offset is rotated but not scaled, so distances and heights are in world units. A
        // side of +1 or -1 picks the stair in front of or behind the center.
        return transform.position + transform.rotation * new Vector3(0f, height, side * distance);
    }

    private Vector3 ToLocal(Vector3 worldPoint)
    {
        // The inverse of PointOnStairAxis: it removes position and rotation but not scale.
        return Quaternion.Inverse(transform.rotation) * (worldPoint - transform.position);
    }
}
