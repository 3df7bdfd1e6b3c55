/*
 * Spawns copies of the caster at given points; each copy appears, moves near enemies and fires
 * area shots, then fades out. Setup copies the caster's visible shape once into part meshes and
 * matrices. From these it builds a figure and a hidden afterimage per spawn point, and it sizes
 * the parallel per-clone arrays that Update indexes by clone number. Each frame UpdateClone
 * advances one clone through Appear, Wait, Dash and Fade, with NextMove and Fire choosing the next
 * step. The object is destroyed once every clone is done and its afterimage has expired, or at
 * once on an immediate Despawn; then the totals are logged and the baked meshes are freed.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 影分身の散弾(一点放射):術者の足もとの影から分身を一瞬で出して消える。
/// 分身は敵へ素早く寄り、撃って、また別の所へ移動して撃つ。術者は動かない。
/// 撃つたびに着弾点の足もと円 <see cref="UnitSkillCloneSettings.BlastRadius"/> の敵にダメージを与える。
/// 分身は受弾なしなので HP を持たない。
/// </summary>
public class SkillShadowClones : SkillSummon
{
    /// <summary>各分身の状態。</summary>
    const int PhaseAppear = 0;   // シュッと現れていく
    const int PhaseWait = 1;     // 次の動作まで少し止まる
    const int PhaseDash = 2;     // 敵へ移動中
    const int PhaseFade = 3;     // 消えていく
    const int PhaseDone = 4;     // 消えた

    /// <summary>銃口として見せる位置(術者の腰たかさ + 前方へ)。演出だけの近似で命中判定には使わない。</summary>
    const float MuzzleHeight = 1.2f;
    const float MuzzleForward = 0.5f;

    /// <summary>最初の一発は短く待ってから。</summary>
    const float FirstShotDelay = 0.15f;

    /// <summary>残像の初期不透明度。</summary>
    const float AfterimageAlpha = 0.6f;

    /// <summary>
    /// Null until Setup runs; Update returns early while it is null.
    /// </summary>
    UnitSkillCloneSettings settings;
    Faction ownerFaction;
    float power;

    // 輪郭写像: 分身の形は術者から1回だけ写す
    readonly List<Mesh> partMeshes = new List<Mesh>();
    readonly List<Matrix4x4> partMatrices = new List<Matrix4x4>();
    readonly List<Mesh> bakedMeshes = new List<Mesh>();
    readonly List<Unit> hits = new List<Unit>();
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    Material material;
    MaterialPropertyBlock block;

    /// <summary>
    /// The per-clone arrays start empty and all get the same length in Setup; index i in every
    /// array refers to the same clone.
    /// </summary>
    Transform[] clones = new Transform[0];          // 各分身(未使用は非表示)
    Renderer[][] cloneRenderers = new Renderer[0][];
    Transform[] afterimages = new Transform[0];     // 残像
    Renderer[][] afterRenderers = new Renderer[0][];

    int[] phase = new int[0];
    float[] timer = new float[0];        // その動作の経過
    int[] shotsLeft = new int[0];        // 残りの連射回数
    Unit[] targets = new Unit[0];        // 狙う敵
    Unit[] lastTargets = new Unit[0];    // 直前に撃った敵(別の敵を優先するため)
    Vector3[] dashFrom = new Vector3[0];
    Vector3[] dashTo = new Vector3[0];
    float[] afterTimer = new float[0];

    bool isDespawned;
    bool summaryLogged;
    int totalShots;
    int totalHits;

    /// <summary>スキル定義から初期化する。出現先・初弾の標的・1発の威力は発動側が決めて渡す。</summary>
    public void Setup(Unit owner, UnitSkillData skill, IReadOnlyList<Vector3> spawnPoints,
                      IReadOnlyList<Unit> firstTargets, float damage)
    {
        settings = skill.Clone;
        ownerFaction = owner.Faction;
        power = damage;

        // The material must be set, and CaptureShape must fill the part lists, before BuildFigure
        // runs in the loop below, since every figure is built from both.
        material = UnitSkillFx.Current != null ? UnitSkillFx.Current.LineMaterial : null;
        block = new MaterialPropertyBlock();

        CaptureShape(owner);
        RegisterSummon(owner, skill);

        // One clone per spawn point; clones beyond firstTargets.Count start with no target.
        int n = spawnPoints.Count;
        clones = new Transform[n];
        cloneRenderers = new Renderer[n][];
        afterimages = new Transform[n];
        afterRenderers = new Renderer[n][];
        phase = new int[n];
        timer = new float[n];
        shotsLeft = new int[n];
        targets = new Unit[n];
        lastTargets = new Unit[n];
        dashFrom = new Vector3[n];
        dashTo = new Vector3[n];
        afterTimer = new float[n];

        UnitSkillFx fx = UnitSkillFx.Current;
        for (int i = 0; i < n; i++)
        {
            clones[i] = BuildFigure(string.Format("Clone{0}", i), out cloneRenderers[i]);
            clones[i].position = spawnPoints[i];
            targets[i] = i < firstTargets.Count ? firstTargets[i] : null;
            FaceTarget(i);

            afterimages[i] = BuildFigure(string.Format("Afterimage{0}", i), out afterRenderers[i]);
            afterimages[i].gameObject.SetActive(false);

            phase[i] = PhaseAppear;
            shotsLeft[i] = settings.ShotsPerClone;
            SetAlpha(cloneRenderers[i], 0f);

            if (fx != null) fx.PlayBurst(spawnPoints[i], 1.8f, settings.CloneColor);
        }
    }

    void Update()
    {
        if (isDespawned || settings == null) return;
        float dt = Time.deltaTime;

        // 術者が倒れたら残りを一斉に消す
        bool ownerGone = IsOwnerGone;
        bool allDone = true;

        for (int i = 0; i < clones.Length; i++)
        {
            // When the caster is gone, every clone not already fading or done starts its fade in
            // the same frame.
            if (ownerGone && phase[i] != PhaseFade && phase[i] != PhaseDone) BeginFade(i);
            UpdateClone(i, dt);
            // The object ends only when every clone is PhaseDone and its afterimage timer has run
            // out, so a trailing afterimage keeps it alive.
            if (phase[i] != PhaseDone || afterTimer[i] > 0f) allDone = false;
        }

        if (allDone) FinishDespawn();
    }

    void UpdateClone(int i, float dt)
    {
        // The afterimage is updated in every phase, so it keeps fading after the clone itself is
        // done.
        UpdateAfterimage(i, dt);

        switch (phase[i])
        {
            case PhaseAppear:
            {
                // シュッと現れる: スケールを伸ばして不透明度を上げる
                timer[i] += dt;
                float p = Mathf.Clamp01(timer[i] / settings.AppearTime);
                float eased = 1f - (1f - p) * (1f - p);
                // Only height is stretched: at p = 0.5, eased is 0.75 and the y scale is 0.15 +
                // 0.85 × 0.75 ≈ 0.79.
                clones[i].localScale = new Vector3(1f, Mathf.Lerp(0.15f, 1f, eased), 1f);
                SetAlpha(cloneRenderers[i], p);
                if (p >= 1f)
                {
                    phase[i] = PhaseWait;
                    // After appearing, the clone waits FirstShotDelay before its first NextMove;
                    // later waits use the ShotInterval set by Fire.
                    timer[i] = FirstShotDelay;
                }
                break;
            }
            case PhaseWait:
            {
                timer[i] -= dt;
                if (timer[i] <= 0f) NextMove(i);
                break;
            }
            case PhaseDash:
            {
                timer[i] += dt;
                float p = Mathf.Clamp01(timer[i] / settings.DashTime);
                // The move is linear over DashTime, and on arrival Fire runs at once without
                // another wait.
                clones[i].position = Vector3.Lerp(dashFrom[i], dashTo[i], p);
                if (p >= 1f) Fire(i);
                break;
            }
            case PhaseFade:
            {
                timer[i] += dt;
                float p = Mathf.Clamp01(timer[i] / settings.FadeTime);
                // Fading grows the clone to 1.25× while alpha drops to zero; after that the clone
                // is deactivated and marked done.
                clones[i].localScale = Vector3.one * (1f + p * 0.25f);
                SetAlpha(cloneRenderers[i], 1f - p);
                if (p >= 1f)
                {
                    clones[i].gameObject.SetActive(false);
                    phase[i] = PhaseDone;
                }
                break;
            }
        }
    }

    /// <summary>次の動作を決める: もう 1 発撃つか、別の的へ移動するか、消えるか。</summary>
    void NextMove(int i)
    {
        // The checks run in order: no shots left, then no live target found, and each ends in a
        // fade. Otherwise the clone fires in place or dashes.
        if (shotsLeft[i] <= 0)
        {
            BeginFade(i);
            return;
        }

        if (!SkillTargeting.IsAlive(targets[i])) targets[i] = FindNextTarget(i);
        Unit target = targets[i];
        if (target == null)
        {
            BeginFade(i);
            return;
        }

        Vector3 now = clones[i].position;
        Vector3 enemy = target.transform.position;

        // 近ければ走らずその場で撃つ
        if (SkillTargeting.PlanarDistance(now, enemy) <= settings.StandOff + 0.8f)
        {
            FaceTarget(i);
            Fire(i);
            return;
        }

        // 敵から一定距離のところへ移動する(敵と重ならない)
        Vector3 dir = now - enemy;
        dir.y = 0f;
        // dir points from the enemy toward the clone on the ground plane; if the two overlap, it
        // falls back to Vector3.forward so normalizing stays defined.
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        dashFrom[i] = now;
        // The dash ends StandOff from the enemy on the clone's side, so with StandOff 3 and a
        // clone 10 m east, it stops 3 m east of the enemy.
        dashTo[i] = enemy + dir * settings.StandOff;

        phase[i] = PhaseDash;
        timer[i] = 0f;
        FaceTarget(i);

        // 移動元に残像を置いて線を引く
        afterimages[i].SetPositionAndRotation(now, clones[i].rotation);
        afterimages[i].gameObject.SetActive(true);
        afterTimer[i] = settings.AfterimageTime;
        SetAlpha(afterRenderers[i], AfterimageAlpha);

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
            fx.ShowLine(UnitSkillFx.LineStyle.GroundScar, dashFrom[i], dashTo[i], 0.5f, settings.CloneColor, 0.35f);
    }

    /// <summary>着弾点の足もと円の敵にダメージを与え、次の動作へ。撃った敵を記録する。</summary>
    void Fire(int i)
    {
        Unit target = targets[i];
        // A shot is spent and the next wait is set before the alive check, so a target that dies
        // mid-dash still costs a shot.
        shotsLeft[i]--;
        phase[i] = PhaseWait;
        timer[i] = settings.ShotInterval;

        if (!SkillTargeting.IsAlive(target))
        {
            targets[i] = null;
            return;
        }

        // 撃つ瞬間に敵の位置を見て効果範囲を測る
        Vector3 impact = target.transform.position;
        // The area is centred on the target's position at firing time, not on the dash end, and
        // can hit several enemies.
        SkillTargeting.CollectWithin(UnitRegistry.GetOpponents(ownerFaction), impact, settings.BlastRadius, hits);
        int found = SkillTally.HitAll(Skill, hits, power);
        totalShots++;
        totalHits += found;

        // 撃つ瞬間の演出: 細い弾道+銃口の閃光+着弾
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Transform shooter = clones[i];
            Vector3 muzzle = shooter.position + Vector3.up * MuzzleHeight + shooter.forward * MuzzleForward;
            Vector3 chestPoint = impact + Vector3.up;
            Vector3 fromMuzzle = chestPoint - muzzle;
            // The tracers run 1.5 units past the point one unit above the impact.
            float trailLength = fromMuzzle.magnitude + 1.5f;

            // 1 発につき細い弾頭を数筋の小拡散で描く(見た目だけ。命中判定はしない)
            int spread = settings.PelletCount;
            Color pelletColor = Color.Lerp(settings.CloneColor, Color.white, 0.4f);
            pelletColor.a = 1f;
            for (int k = 0; k < spread; k++)
            {
                // Pellets spread evenly across SpreadAngle: with 3 pellets and 20 degrees the yaw
                // offsets are −10, 0 and 10. A single pellet goes straight, and a count of 0 draws
                // none.
                float u = spread > 1 ? (float)k / (spread - 1) : 0.5f;
                float offsetDeg = Mathf.Lerp(-settings.SpreadAngle * 0.5f, settings.SpreadAngle * 0.5f, u);
                Vector3 pelletDir = Quaternion.Euler(0f, offsetDeg, 0f) * fromMuzzle.normalized;
                fx.ShowLine(UnitSkillFx.LineStyle.Tracer, muzzle, muzzle + pelletDir * trailLength,
                    0.06f, pelletColor, 0.12f);
            }
            fx.PlayFlash(muzzle, 1.1f, pelletColor, 0.09f);
            fx.PlayBurst(impact, settings.BlastRadius, settings.CloneColor);
        }

        // 撃った音を鳴らす
        GameEvents.RaiseSoundRequested(SoundId.SkillShot);

        // Recording the enemy just shot lets FindNextTarget pass it over while another enemy is in
        // range.
        lastTargets[i] = target;
        targets[i] = null;
    }

    /// <summary>最も近い別の的を探す(範囲内に他の敵が無いときだけ直前に撃った敵に戻る)。</summary>
    Unit FindNextTarget(int i)
    {
        IReadOnlyList<Unit> enemies = UnitRegistry.GetOpponents(ownerFaction);
        Vector3 pos = clones[i].position;

        Unit best = null;
        // Starting bestDist at HopRange limits the search to that range; because of <=, the later
        // of two equally distant enemies in the list wins.
        float bestDist = settings.HopRange;
        bool sawLast = false;

        for (int k = 0; k < enemies.Count; k++)
        {
            Unit u = enemies[k];
            if (!SkillTargeting.IsAlive(u)) continue;
            float d = SkillTargeting.PlanarDistance(u.transform.position, pos);
            if (d > settings.HopRange) continue;
            if (u == lastTargets[i])
            {
                sawLast = true;
                continue;
            }
            if (d <= bestDist)
            {
                bestDist = d;
                best = u;
            }
        }

        // The previous target is returned only when it was alive, within range and no other
        // candidate existed; a null result makes the clone fade.
        if (best == null && sawLast) best = lastTargets[i];
        return best;
    }

    /// <summary>この分身を消す(シュッと消える)。術者が倒れたときもここを通る。</summary>
    void BeginFade(int i)
    {
        // This guard lets owner loss, Despawn and NextMove call BeginFade in any order without
        // restarting a fade.
        if (phase[i] == PhaseFade || phase[i] == PhaseDone) return;
        phase[i] = PhaseFade;
        timer[i] = 0f;

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
            fx.PlayFlash(clones[i].position + Vector3.up, 2.2f, settings.CloneColor, settings.FadeTime);
    }

    /// <summary>残像を徐々に消す。</summary>
    void UpdateAfterimage(int i, float dt)
    {
        if (afterTimer[i] <= 0f) return;
        afterTimer[i] -= dt;
        if (afterTimer[i] <= 0f)
        {
            afterimages[i].gameObject.SetActive(false);
            return;
        }
        SetAlpha(afterRenderers[i], AfterimageAlpha * (afterTimer[i] / settings.AfterimageTime));
    }

    void FaceTarget(int i)
    {
        // Without a live target the clone keeps its current facing; a zero-length direction is
        // also skipped.
        if (!SkillTargeting.IsAlive(targets[i])) return;
        Vector3 dir = targets[i].transform.position - clones[i].position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) clones[i].rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
    }

    /// <summary>全パーツの不透明度を一括で設定する(MaterialPropertyBlock で Material を共有したまま)。</summary>
    void SetAlpha(Renderer[] renderers, float ratio)
    {
        Color c = settings.CloneColor;
        // ratio scales the alpha of CloneColor rather than replacing it, so ratio 1 gives the
        // configured alpha.
        c.a *= Mathf.Clamp01(ratio);
        block.SetColor(BaseColorId, c);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null) renderers[i].SetPropertyBlock(block);
        }
    }

    /// <summary>後始末。immediate でなければ各分身を消していく。</summary>
    public override void Despawn(bool immediate)
    {
        if (isDespawned) return;
        if (immediate)
        {
            FinishDespawn();
            return;
        }
        for (int i = 0; i < clones.Length; i++) BeginFade(i);
    }

    void FinishDespawn()
    {
        if (isDespawned) return;
        isDespawned = true;
        LogSummary();
        Object.Destroy(gameObject);
    }

    protected override void OnDestroy()
    {
        // Only meshes baked in CaptureShape are destroyed here; shared meshes taken from the
        // caster's MeshFilters are left alone.
        for (int i = 0; i < bakedMeshes.Count; i++)
        {
            if (bakedMeshes[i] != null) Object.Destroy(bakedMeshes[i]);
        }
        bakedMeshes.Clear();
        base.OnDestroy();
    }

    void LogSummary()
    {
        if (summaryLogged) return;
        summaryLogged = true;
        string ownerName = Owner != null ? Owner.name : "(いない)";
        Debug.Log(string.Format("[スキル] {0} の影分身:{1}体、散弾 {2}回、のべ {3}体に命中(1回 {4:F0})",
            ownerName, clones.Length, totalShots, totalHits, power), this);
    }

    // ---- 輪郭写像

    /// <summary>術者の通常描画メッシュを1回だけ焼いて、足もと座標へ写した形状を作る。</summary>
    void CaptureShape(Unit owner)
    {
        // The frame is the caster's position and facing, or Vector3.forward when the facing is
        // near zero. toLocal maps world space into this frame, so part matrices are relative to
        // the caster's feet and each clone reproduces the pose at its own position.
        Vector3 facing = owner.FacingDirection.sqrMagnitude > 0.0001f ? owner.FacingDirection : Vector3.forward;
        Matrix4x4 root = Matrix4x4.TRS(owner.transform.position,
            Quaternion.LookRotation(facing, Vector3.up), Vector3.one);
        Matrix4x4 toLocal = root.inverse;

        Renderer[] renderers = owner.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;

            // Skinned renderers are baked in their current pose. Of plain MeshRenderers, only
            // those that IsWeaponPart accepts are copied, and any other renderer is skipped.
            if (r is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null) continue;
                Mesh bake = new Mesh { name = "ShadowCloneBake" };
                // BakeMesh with useScale true bakes the renderer's scale into the vertices, which
                // is why the matrix below uses unit scale.
                skinned.BakeMesh(bake, true);
                bakedMeshes.Add(bake);
                partMeshes.Add(bake);
                Matrix4x4 from = Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
                partMatrices.Add(toLocal * from);
            }
            else if (r is MeshRenderer && IsWeaponPart(r.transform, owner.transform))
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    partMeshes.Add(filter.sharedMesh);
                    partMatrices.Add(toLocal * r.transform.localToWorldMatrix);
                }
            }
        }

        // 写せる形が無い場合は箱で代用する
        if (partMeshes.Count == 0)
        {
            // If nothing was copied, a cube primitive's shared mesh raised one unit above the feet
            // stands in; the temporary object is destroyed once its mesh is taken.
            GameObject dummy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            partMeshes.Add(dummy.GetComponent<MeshFilter>().sharedMesh);
            partMatrices.Add(Matrix4x4.TRS(Vector3.up, Quaternion.identity,
                new Vector3(AfterimageAlpha, 0.9f, AfterimageAlpha)));
            Object.Destroy(dummy);
        }
    }

    /// <summary>武器のパーツか(自身か親の名前に Gun か Weapon を含む)。</summary>
    static bool IsWeaponPart(Transform part, Transform root)
    {
        // Walks from the part up to, but not including, the root; matching ignores case, so a
        // parent named "gunMount" counts.
        for (Transform t = part; t != null && t != root; t = t.parent)
        {
            string n = t.name;
            if (n.IndexOf("Gun", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Weapon", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>1体分の輪郭写像を作る(写した全パーツ)。材料は差し替え専用。</summary>
    Transform BuildFigure(string objectName, out Renderer[] renderers)
    {
        Transform root = new GameObject(objectName).transform;
        root.SetParent(transform, false);

        renderers = new Renderer[partMeshes.Count];
        for (int i = 0; i < partMeshes.Count; i++)
        {
            Mesh mesh = partMeshes[i];
            Matrix4x4 m = partMatrices[i];

            GameObject holder = new GameObject("Part");
            holder.transform.SetParent(root, false);
            holder.transform.localPosition = m.GetColumn(3);
            holder.transform.localRotation = m.rotation;
            holder.transform.localScale = m.lossyScale;

            MeshFilter filter = holder.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer mr = holder.AddComponent<MeshRenderer>();
            // Every submesh slot, with at least one slot, gets the same material, so SetAlpha
            // tints all parts alike.
            Material[] mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int s = 0; s < mats.Length; s++) mats[s] = material;
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            renderers[i] = mr;
        }

        return root;
    }
}
