/*
 * Puts one character model on this slot and drives it through an ending sequence. Spawn receives a
 * UnitData, clones its model under a child "holder" object, fits its height and collects the
 * materials it can recolor. It also builds a sibling "Extras" object with a voice AudioSource, a
 * gunshot AudioSource and, when weapons are kept, a muzzle-flash Light. Callers then push state
 * through SetFace, SetState, SetSceneHidden, SetFiring, SetReachArm and the gaze methods; Update
 * blends VRM expressions and fires, and LateUpdate bends the arms after animation. Colors go
 * through a MaterialPropertyBlock rather than by editing materials, and Despawn destroys both
 * child objects and drops every cached reference.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UniVRM10;

/// <summary>
/// 映像に出演する人を入れる台。シーンに1人分ずつ置き、役(slotId)で呼ぶ。
/// だれにするか(固定 / ボスの仲間 / 部隊の子)と、顔の色と、しゃべる声を、ここで決める。
/// ゾンビ化も、ここで混ぜる。
/// 生きて見える肉付け: 呼吸と視線(UnitPreviewLife)、モデルが持つ表情、ゾンビの目の
/// 赤、手を伸ばす形、撃つ時の銃口の光。
/// </summary>
public class EndingActorSlot : MonoBehaviour
{
    /// <summary>目の色(赤い目)にする材料を見分ける、材料名の一部。</summary>
    private const string EyeMaterialKeyword = "EyeIris";

    /// <summary>
    /// One key per blended expression, and the order matters: Update casts targetFace to int and
    /// uses it as an index here, so FinisherFace's numeric values must line up with this array; an
    /// out-of-range value simply fades every key to zero.
    /// </summary>
    private static readonly ExpressionKey[] FaceKeys = new ExpressionKey[]
    {
        ExpressionKey.CreateFromPreset(ExpressionPreset.happy),
        ExpressionKey.CreateFromPreset(ExpressionPreset.angry),
        ExpressionKey.CreateFromPreset(ExpressionPreset.sad),
        ExpressionKey.CreateFromPreset(ExpressionPreset.relaxed),
        ExpressionKey.CreateFromPreset(ExpressionPreset.surprised),
        ExpressionKey.CreateFromPreset(ExpressionPreset.aa),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ih),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ou),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ee),
        ExpressionKey.CreateFromPreset(ExpressionPreset.oh),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blink),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkLeft),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkRight),
        ExpressionKey.CreateFromPreset(ExpressionPreset.neutral),
    };

    /// <summary>
    /// Shader property IDs are cached once so ApplyLook and CollectLookMaterials avoid string
    /// lookups on every call.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int ShadeColorId = Shader.PropertyToID("_ShadeColor");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
    private static readonly int RimFresnelPowerId = Shader.PropertyToID("_RimFresnelPower");
    private static readonly int RimLightingMixId = Shader.PropertyToID("_RimLightingMix");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    [Tooltip("役の名前(ログとチェックに使う)")]
    [SerializeField] private string slotId;
    [Tooltip("だれを入れるか")]
    [SerializeField] private EndingActorSource source;
    [Tooltip("決まった子(Fixed の時)")]
    [SerializeField] private UnitData fixedUnit;
    /// <summary>
    /// Only stored and exposed through BossOrder; this class never resolves the unit itself, Spawn
    /// is handed one.
    /// </summary>
    [Tooltip("仲間にしたボスの何番目か(0から。UnlockedBoss の時)。名簿の順。足りなければ、この役は出さない。【EF-1】SquadMember の時は部隊編成の何番目か(足りなければ、持っている子で埋める)")]
    [Min(0)]
    [SerializeField] private int bossOrder;
    /// <summary>
    /// Read at Spawn time only; changing it afterwards (or through Setup) takes effect on the next
    /// Spawn.
    /// </summary>
    [Tooltip("モデルの高さ(m)。会話の撮影台と同じく、子の大きさをそろえる。仮置き")]
    [Min(0.5f)]
    [SerializeField] private float height = 1.62f;
    [Tooltip("銃を持たせたままにするか(武器を下ろす演出などで使う)")]
    [SerializeField] private bool keepWeapons;
    [Tooltip("まばたきと、カメラの方を少し見る動きを付けるか(のっぺらぼうの指揮官は付けない)")]
    [SerializeField] private bool lifelike = true;
    [Tooltip("表情を切り替える秒数")]
    [Min(0.01f)]
    [SerializeField] private float faceFadeTime = 0.25f;
    /// <summary>
    /// Exposed through Placeholder so another component can rebind the Timeline track to
    /// ModelAnimator once the clone exists.
    /// </summary>
    [Tooltip("Timeline の Animation トラックをつないでおく仮の Animator(この役のオブジェクトに付ける。映像の始めに、複製したモデルの Animator へつなぎ替える)")]
    [SerializeField] private Animator placeholder;
    /// <summary>
    /// SetTint only stores the value; it is applied the next time ApplyLook runs, which happens in
    /// Spawn or when SetState changes defect or eyes.
    /// </summary>
    [Tooltip("モデルの色に掛ける色(白なら、そのまま)。夜の場面で、灰色の指揮官が白く浮かないように暗くする時などに使う")]
    [SerializeField] private Color tint = Color.white;

    [Header("【EC-6】赤い目(EVE の色)。仮置き")]
    [Tooltip("目が変わった後の黒目の色")]
    [SerializeField] private Color eyeColor = new Color(1f, 0.08f, 0.1f, 1f);
    [Tooltip("黒目の光の強さ(暗い所でも赤く光って見えるように)")]
    [Min(0f)]
    [SerializeField] private float eyeGlow = 1.6f;

    [Header("【EC-6】手を伸ばす形。仮置き")]
    [Tooltip("両腕を左右へ開く量(0 = まっすぐ同じ向き)")]
    [Range(0f, 1f)]
    [SerializeField] private float reachSpread = 0.22f;
    [Tooltip("肘を少し曲げたままにする量(0 = まっすぐ伸ばす)")]
    [Range(0f, 1f)]
    [SerializeField] private float elbowBend = 0.2f;

    [Header("【EC-6】撃つ時の銃口の光。仮置き")]
    [Tooltip("銃を握る位置から、前へずらす距離(m)")]
    [Min(0f)]
    [SerializeField] private float muzzleForward = 0.55f;
    [SerializeField] private Color flashColor = new Color(1f, 0.82f, 0.45f, 1f);
    [Min(0f)]
    [SerializeField] private float flashIntensity = 5f;
    [Min(0.1f)]
    [SerializeField] private float flashRange = 5f;
    [Min(0.01f)]
    [SerializeField] private float flashTime = 0.06f;

    /// <summary>
    /// Current weight of each FaceKeys entry, same index as FaceKeys; zeroed on every Spawn.
    /// </summary>
    private readonly float[] weights = new float[FaceKeys.Length];
    private FinisherFace targetFace = FinisherFace.Neutral;
    /// <summary>
    /// Effective fade duration set by SetFace, falling back to faceFadeTime when a non-positive
    /// fade is passed.
    /// </summary>
    private float fadeTime = 0.25f;

    // 見た目: 色を掛ける材料の控え。
    private readonly List<Renderer> lookRenderers = new List<Renderer>();
    /// <summary>
    /// lookRenderers, lookIndices, lookMaterials and lookIsEye are parallel lists: entry i is one
    /// material slot, stored as its renderer, its submesh index, its shared material and whether
    /// its name contains EyeMaterialKeyword.
    /// </summary>
    private readonly List<int> lookIndices = new List<int>();
    private readonly List<Material> lookMaterials = new List<Material>();
    private readonly List<bool> lookIsEye = new List<bool>();
    /// <summary>
    /// One block reused for every material slot, so ApplyLook must Clear it before filling each
    /// entry.
    /// </summary>
    private MaterialPropertyBlock block;
    /// <summary>
    /// defect drives the zombie tint, rim and aura; eyes blends the iris toward eyeColor. Both are
    /// used as lerp factors, and Color.Lerp and Mathf.Lerp clamp them to 0..1.
    /// </summary>
    private float defect;
    private float eyes;

    // 銃の置き場(最初の1つを銃口の光の位置に使う)。
    private List<GameObject> weaponSockets = new List<GameObject>();
    /// <summary>
    /// The weapon visibility actually applied, so SetState only calls ShowWeapons when the wanted
    /// state differs; UpdateFiring also refuses to fire while this is false.
    /// </summary>
    private bool weaponsVisible = true;
    private ParticleSystem aura;
    /// <summary>
    /// The model is shown only when stateShowModel is true and sceneHidden is false; each flag is
    /// owned by a different caller and ApplyModelVisible combines them.
    /// </summary>
    private bool stateShowModel = true;
    private bool sceneHidden;

    /// <summary>
    /// holder is the root of the cloned model and is what gets hidden; extras holds the audio
    /// sources and the aura and stays active, so voices keep playing while the body is hidden.
    /// </summary>
    private GameObject holder;
    private GameObject extras;
    private UnitData spawnedUnit;

    public string SlotId => slotId;
    public EndingActorSource Source => source;
    public UnitData FixedUnit => fixedUnit;
    public int BossOrder => bossOrder;
    public Animator Placeholder => placeholder;
    /// <summary>映像の開始時の、Animator のつなぎ替え先。複製したモデルの中から探す。</summary>
    public Animator ModelAnimator => modelAnimator;
    /// <summary>
    /// True from a successful Spawn until Despawn.
    /// </summary>
    public bool HasModel => holder != null;
    /// <summary>この台に出す子。出していない時は null(映像の保存用控え)。</summary>
    public UnitData Unit => spawnedUnit;

    private Animator modelAnimator;
    private Vrm10Instance vrm;
    private UnitPreviewLife life;
    private Transform cameraLookTarget;
    private Transform currentLookTarget;
    private float reachWeight;
    private Transform reachTarget;
    private EndingReachArm reachArm;
    private AudioMixerGroup audioOutput;
    private StoryVoiceSet storyVoices;
    private AudioSource voiceSource;
    private AudioSource shotSource;
    private Light flash;
    /// <summary>
    /// Values last given to SetFiring; fireInterval of 0 means not firing, and fireTimer counts
    /// down to the next shot in unscaled seconds.
    /// </summary>
    private AudioClip fireClip;
    // 発砲
    private float fireInterval;
    private float fireVolume = 1f;
    private float fireTimer;
    private float flashTimer;

    /// <summary>
    /// Only stores configuration; nothing is spawned or reapplied, so call Spawn afterwards for the
    /// values to take effect.
    /// </summary>
    public void Setup(string newSlotId, EndingActorSource newSource, UnitData newFixedUnit,
        int newBossOrder, bool newKeepWeapons, float newHeight, bool newLifelike, Animator newPlaceholder)
    {
        slotId = newSlotId;
        source = newSource;
        fixedUnit = newFixedUnit;
        bossOrder = newBossOrder;
        keepWeapons = newKeepWeapons;
        height = newHeight;
        lifelike = newLifelike;
        placeholder = newPlaceholder;
    }

    public void SetTint(Color value)
    {
        tint = value;
    }

    /// <summary>声と銃声を出す先。Spawn の前に決めておく。</summary>
    public void SetAudioOutput(AudioMixerGroup output)
    {
        // CreateSource copies this group into each AudioSource when Spawn builds them, so a value
        // set after Spawn is not picked up until the next Spawn.
        audioOutput = output;
    }

    /// <summary>子をつれてきて、この台に立たす。<paramref name="lookTarget"/> は視線の先(カメラ)。</summary>
    public bool Spawn(UnitData unit, Transform lookTarget)
    {
        // Clears any previous actor first, so calling Spawn twice replaces the model instead of
        // stacking two.
        Despawn();
        if (unit == null)
        {
            // A null unit hides the whole slot and reports failure to the caller.
            gameObject.SetActive(false);
            return false;
        }

        holder = new GameObject("Actor_" + unit.Id);
        holder.transform.SetParent(transform, false);

        GameObject model = EndingModelFit.CloneModel(OutfitSelection.GetPrefab(unit,
            OutfitSelection.GetSelectedIndex(unit)), holder.transform);
        if (model == null)
        {
            Debug.LogWarning("[エンドの映像] 役「" + slotId + "」:" + unit.name
                + " のプレハブか ModelRoot が見つからないので、この役は出しません。", this);
            // Destroys the empty holder created above so HasModel stays false.
            Despawn();
            gameObject.SetActive(false);
            return false;
        }
        spawnedUnit = unit;
        // Sockets must be known before CreateAudioAndFlash, which creates the flash only when at
        // least one socket exists.
        weaponSockets = EndingModelFit.FindWeaponSockets(model);
        weaponsVisible = keepWeapons;
        ShowWeapons(weaponsVisible);
        // Weapons were hidden just above when keepWeapons is false, and only active renderers are
        // gathered here, so hidden guns are left out of the height fit.
        EndingModelFit.FitHeight(transform, holder.transform, model.GetComponentsInChildren<Renderer>(false), height);
        CollectLookMaterials(model);

        // 顔は、子が持っている表情にそのままつなぐ(作り足さない)。
        modelAnimator = model.GetComponentInChildren<Animator>(true);
        vrm = model.GetComponentInChildren<Vrm10Instance>(true);
        if (lifelike && lookTarget != null)
        {
            life = holder.AddComponent<UnitPreviewLife>();
            life.Setup(lookTarget, new PreviewLifeSettings { headWeight = 0.2f });
        }
        cameraLookTarget = lookTarget;
        currentLookTarget = lookTarget;
        CreateAudioAndFlash();

        // Resets all per-actor state from the previous spawn; with a white tint, ApplyLook then
        // clears any property-block overrides instead of applying colors.
        System.Array.Clear(weights, 0, weights.Length);
        targetFace = FinisherFace.Neutral;
        defect = 0f;
        eyes = 0f;
        reachWeight = 0f;
        reachTarget = null;
        fireInterval = 0f;
        stateShowModel = true;
        sceneHidden = false;
        ApplyLook();

        gameObject.SetActive(true);
        return true;
    }

    public void Despawn()
    {
        if (holder != null)
        {
            // Destroy is deferred to the end of the frame, so the references are cleared
            // immediately below rather than waiting for the objects to go.
            Destroy(holder);
        }
        if (extras != null)
        {
            Destroy(extras);
        }
        // Also clears storyVoices, so SetStoryVoices has to be called again after each Spawn;
        // tint, reachArm and audioOutput are kept.
        ClearReferences();
    }

    /// <summary>編集中の仮置きを、すぐに消す。</summary>
    public void DespawnImmediate()
    {
        if (holder != null)
        {
            // DestroyImmediate is used because deferred Destroy does not run outside Play mode.
            DestroyImmediate(holder);
        }
        if (extras != null)
        {
            DestroyImmediate(extras);
        }
        ClearReferences();
    }

    /// <summary>表情を、ゆっくり切り替える。fade は秒数(0 以下ならコンポーネント設定の既定)。</summary>
    public void SetFace(FinisherFace face, float fade)
    {
        targetFace = face;
        fadeTime = fade > 0f ? fade : faceFadeTime;
    }

    public void SetState(float newDefect, float newEyes, float newReach, Transform newReachTarget,
        bool showWeapons, bool showModel)
    {
        // Visibility is applied on every call, while colors are rebuilt only when defect or eyes
        // actually change, since ApplyLook touches every material slot.
        stateShowModel = showModel;
        ApplyModelVisible();
        if (!Mathf.Approximately(newDefect, defect) || !Mathf.Approximately(newEyes, eyes))
        {
            defect = newDefect;
            eyes = newEyes;
            ApplyLook();
        }
        reachWeight = newReach;
        reachTarget = newReachTarget;
        // Weapons can appear only on slots configured with keepWeapons; showWeapons can hide them
        // but never add them.
        bool weapons = keepWeapons && showWeapons;
        if (weapons != weaponsVisible)
        {
            weaponsVisible = weapons;
            ShowWeapons(weapons);
        }
    }

    /// <summary>場面の都合で体を隠す。SetState の表示と合わせて決める。</summary>
    public void SetSceneHidden(bool hidden)
    {
        if (sceneHidden == hidden)
        {
            return;
        }
        sceneHidden = hidden;
        ApplyModelVisible();
    }

    /// <summary>役の体の出し入れ(SetState と SetSceneHidden の両方を見る)。</summary>
    private void ApplyModelVisible()
    {
        bool visible = stateShowModel && !sceneHidden;
        if (holder != null && holder.activeSelf != visible)
        {
            holder.SetActive(visible);
            // Refreshes the aura whenever the body is shown or hidden, since UpdateAura stops it
            // while holder is inactive.
            UpdateAura(defect > 0f ? ZombieLook.GetSettings() : null);
        }
    }

    /// <summary>発砲。interval 秒ごとに SE を鳴らし、銃口の光も出す。0 なら撃たない。
    /// 撃ち始める時だけ、最初の一発までの間を散らす。</summary>
    public void SetFiring(float interval, AudioClip clip, float volume)
    {
        // The random first delay is drawn only when firing starts from stopped; changing the
        // interval while already firing keeps the running timer. For interval 0.5 the first shot
        // lands 0 to 0.5 s later, so several shooters do not fire in unison.
        if (interval > 0f && fireInterval <= 0f)
        {
            fireTimer = Random.Range(0f, interval);
        }
        fireInterval = interval;
        fireClip = clip;
        fireVolume = volume;
    }

    public void StopVoice()
    {
        if (voiceSource != null)
        {
            voiceSource.Stop();
        }
    }

    public void SetStoryVoices(StoryVoiceSet voices)
    {
        storyVoices = voices;
    }

    /// <summary>会話の声の組から、表情に合う1本を選んで鳴らす。</summary>
    public void PlayStoryVoice(FinisherFace face, float volume)
    {
        // 編集中(再生していない)は鳴らさない。
        if (!Application.isPlaying || voiceSource == null || storyVoices == null
            || !storyVoices.TryPick(face, null, out AudioClip clip) || clip == null)
        {
            return;
        }

        // Pitch and volume come from the unit's own VoiceSet when it has one, otherwise 1; for
        // example voices.Volume 0.5 and volume 0.8 give 0.4.
        VoiceSet voices = spawnedUnit != null ? spawnedUnit.VoiceSet : null;
        voiceSource.pitch = voices != null ? voices.Pitch : 1f;
        voiceSource.volume = (voices != null ? voices.Volume : 1f) * volume;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    /// <summary>子に決められた声を鳴らす。その種類の声がなければ、被弾の声で代える。
    /// 再生中だけ鳴らす。</summary>
    public void PlayVoice(VoiceCategory category, float volume)
    {
        if (!Application.isPlaying || voiceSource == null || spawnedUnit == null || spawnedUnit.VoiceSet == null)
        {
            return;
        }

        VoiceSet voices = spawnedUnit.VoiceSet;
        // Falls back to the Damaged line when the requested category is missing; if neither exists
        // nothing plays.
        if (!voices.TryGet(category, out VoiceLine line) && !voices.TryGet(VoiceCategory.Damaged, out line))
        {
            return;
        }
        AudioClip clip = line.PickClip();
        if (clip == null)
        {
            return;
        }
        voiceSource.pitch = voices.Pitch;
        voiceSource.volume = voices.Volume * volume;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    private void Update()
    {
        // Firing runs before the VRM check so models without a Vrm10Instance can still shoot.
        UpdateFiring();
        if (vrm == null || vrm.Runtime == null)
        {
            return;
        }
        // Unscaled time keeps fades running when Time.timeScale is 0. Example: fadeTime 0.25 at 60
        // fps gives about 0.067 per frame, so a weight crosses 0 to 1 in 0.25 s.
        float speed = Time.unscaledDeltaTime / Mathf.Max(0.01f, fadeTime);
        int active = (int)targetFace;
        var expression = vrm.Runtime.Expression;
        for (int i = 0; i < weights.Length; i++)
        {
            // まばたきは、選んだ表情でない限り、ほかの世話(UnitPreviewLife)に任せて触らない。
            if (FaceKeys[i].Preset == ExpressionPreset.blink && i != active)
            {
                continue;
            }
            weights[i] = Mathf.MoveTowards(weights[i], i == active ? 1f : 0f, speed);
            expression.SetWeight(FaceKeys[i], weights[i]);
        }
    }

    // 腕の形は、アニメーションの後で掛ける。
    private void LateUpdate()
    {
        // Runs after the Animator has written the bones for this frame; the rotations in ReachArm
        // are multiplied onto the current bone rotation, so they rely on that fresh pose.
        ApplyPose();
    }

    /// <summary>腕の形。</summary>
    public void ApplyPose()
    {
        // Does nothing for reach weights of 0.001 or less, without a target, or on non-humanoid
        // rigs, since GetBoneTransform needs a human avatar.
        if (reachWeight <= 0.001f || reachTarget == null || modelAnimator == null || !modelAnimator.isHuman)
        {
            return;
        }
        // With Both, the left arm gets side -1 and the right +1, spreading them apart; a single
        // arm uses side 0 and points straight at the target.
        if (reachArm != EndingReachArm.Right)
        {
            ReachArm(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                reachArm == EndingReachArm.Both ? -1f : 0f);
        }
        if (reachArm != EndingReachArm.Left)
        {
            ReachArm(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
                reachArm == EndingReachArm.Both ? 1f : 0f);
        }
    }

    /// <summary>視線。瞬きを止めるか、カメラを見つめる強さ。</summary>
    public void SetGaze(bool freezeBlink, float stare)
    {
        if (life != null)
        {
            // Both calls need the UnitPreviewLife added in Spawn, which exists only when lifelike
            // was set and a look target was given.
            life.SetBlinkFrozen(freezeBlink);
            life.SetStare(stare);
        }
    }

    /// <summary>視線の先を切り替える(null ならもとのカメラへ)。</summary>
    public void SetLookTarget(Transform target)
    {
        // Remembers the camera from Spawn so null returns the gaze there; an unchanged target is
        // ignored so the life component is not reset each frame.
        Transform next = target != null ? target : cameraLookTarget;
        if (next == currentLookTarget)
        {
            return;
        }
        currentLookTarget = next;
        if (life != null)
        {
            life.SetTarget(next, false);
        }
    }

    /// <summary>見る先を乗り換えた時に、顔の向きをすぐ合わせる。</summary>
    public void SnapLookNow()
    {
        if (life != null)
        {
            life.SnapHeadNow();
        }
    }

    /// <summary>手を伸ばす腕。</summary>
    public void SetReachArm(EndingReachArm arm)
    {
        reachArm = arm;
    }

    /// <summary>片腕を、狙う先へ向ける。side は左右へ開く向き(0 なら開かない)。
    /// 肩は reachWeight だけ回し、肘は elbowBend の分だけ控えて回す。</summary>
    private void ReachArm(HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones handBone, float side)
    {
        Transform upper = modelAnimator.GetBoneTransform(upperBone);
        Transform lower = modelAnimator.GetBoneTransform(lowerBone);
        Transform hand = modelAnimator.GetBoneTransform(handBone);
        if (upper == null || lower == null || hand == null)
        {
            return;
        }

        // Aim direction plus a sideways offset along the slot's right axis. Example: reachSpread
        // 0.22 and side -1 add -0.22 right before normalizing, tilting the left arm outward.
        Vector3 goal = (reachTarget.position - upper.position).normalized + transform.right * (side * reachSpread);
        goal.Normalize();

        Vector3 upperArm = (lower.position - upper.position).normalized;
        // Slerp from identity scales the shoulder correction by reachWeight; multiplying on the
        // left applies it in world space on top of the animated rotation.
        upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(upperArm, goal), reachWeight)
            * upper.rotation;

        // Measured after the shoulder turned, because rotating upper already moved lower and hand.
        Vector3 lowerArm = (hand.position - lower.position).normalized;
        // The elbow follows less than the shoulder. Example: reachWeight 1 and elbowBend 0.2 give
        // 0.8, leaving the elbow slightly bent.
        float bend = reachWeight * (1f - elbowBend);
        lower.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(lowerArm, goal), bend)
            * lower.rotation;
    }

    private void UpdateFiring()
    {
        // The flash countdown runs even when firing has stopped, so a flash started by the last
        // shot still switches off.
        if (flash != null && flashTimer > 0f)
        {
            flashTimer -= Time.unscaledDeltaTime;
            flash.enabled = flashTimer > 0f;
        }
        if (fireInterval <= 0f || !Application.isPlaying || holder == null || !weaponsVisible || weaponSockets.Count == 0)
        {
            return;
        }
        fireTimer -= Time.unscaledDeltaTime;
        if (fireTimer > 0f)
        {
            return;
        }
        // Each following gap is jittered. Example: interval 0.5 gives 0.35 to 0.65 s.
        fireTimer = fireInterval * Random.Range(0.7f, 1.3f);
        if (shotSource != null && fireClip != null)
        {
            // 発砲音も、同じ音が重ならないように、ほんの少しだけ高さを変える。
            shotSource.pitch = Random.Range(0.94f, 1.06f);
            shotSource.PlayOneShot(fireClip, fireVolume);
        }
        if (flash != null)
        {
            // Placed at the first socket, pushed forward along the slot's forward axis rather than
            // the weapon's.
            flash.transform.position = weaponSockets[0].transform.position + transform.forward * muzzleForward;
            flash.enabled = true;
            flashTimer = flashTime;
        }
    }

    private void CreateAudioAndFlash()
    {
        extras = new GameObject("Extras");
        extras.transform.SetParent(transform, false);

        voiceSource = CreateSource("Voice");
        shotSource = CreateSource("Shot");

        // The flash exists only for slots that kept weapons and had a socket at spawn; it is
        // parented to holder so it hides together with the body.
        if (keepWeapons && weaponSockets.Count > 0)
        {
            GameObject flashObject = new GameObject("MuzzleFlash");
            flashObject.transform.SetParent(holder.transform, false);
            flash = flashObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = flashColor;
            flash.intensity = flashIntensity;
            flash.range = flashRange;
            flash.shadows = LightShadows.None;
            flash.enabled = false;
        }
    }

    private AudioSource CreateSource(string sourceName)
    {
        GameObject obj = new GameObject(sourceName);
        obj.transform.SetParent(extras.transform, false);
        AudioSource source = obj.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // Fully 2D sound, so the actor's position in the scene does not change loudness.
        source.spatialBlend = 0f;
        source.outputAudioMixerGroup = audioOutput;
        return source;
    }

    private void ShowWeapons(bool visible)
    {
        foreach (GameObject weapon in weaponSockets)
        {
            if (weapon != null)
            {
                weapon.SetActive(visible);
            }
        }
    }

    /// <summary>色を掛ける先の材料を集める(_Color か _BaseColor を持つもの)。</summary>
    private void CollectLookMaterials(GameObject model)
    {
        lookRenderers.Clear();
        lookIndices.Clear();
        lookMaterials.Clear();
        lookIsEye.Clear();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }
            // sharedMaterials are only read here and in ApplyLook; all changes go through property
            // blocks, so other instances of the same material are unaffected.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                {
                    continue;
                }
                if (!material.HasProperty(ColorId) && !material.HasProperty(BaseColorId))
                {
                    continue;
                }
                lookRenderers.Add(renderer);
                lookIndices.Add(i);
                lookMaterials.Add(material);
                // An entry counts as an eye when its material name contains EyeMaterialKeyword;
                // only those receive eyeColor and the emission change.
                lookIsEye.Add(material.name.Contains(EyeMaterialKeyword));
            }
        }
    }

    private void ApplyLook()
    {
        if (lookRenderers.Count == 0)
        {
            return;
        }

        // With no tint, zombie effect or eye change, each slot gets an empty block, which removes
        // earlier overrides and shows the material as authored.
        bool plain = tint == Color.white && defect <= 0f && eyes <= 0f;
        ZombieLookSettings s = defect > 0f ? ZombieLook.GetSettings() : null;
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }

        for (int i = 0; i < lookRenderers.Count; i++)
        {
            Renderer renderer = lookRenderers[i];
            if (renderer == null)
            {
                continue;
            }
            int index = lookIndices[i];
            block.Clear();

            if (plain)
            {
                renderer.SetPropertyBlock(block, index);
                continue;
            }

            Material material = lookMaterials[i];
            // defect blends white toward the zombie tints; defect 0.5 lands halfway.
            Color toneBase = s != null ? Color.Lerp(Color.white, s.BaseTint, defect) : Color.white;
            Color toneShade = s != null ? Color.Lerp(Color.white, s.ShadeTint, defect) : Color.white;

            if (material.HasProperty(ColorId))
            {
                // Multiply keeps the material's own alpha, so tinting never changes transparency.
                Color c = Multiply(material.GetColor(ColorId), tint * toneBase);
                // Eyes blend further toward eyeColor by eyes while keeping the alpha computed just
                // above; the shade color below uses 60% of eyeColor.
                block.SetColor(ColorId, lookIsEye[i] ? Color.Lerp(c, WithAlpha(eyeColor, c.a), eyes) : c);
            }
            if (material.HasProperty(ShadeColorId))
            {
                Color c = Multiply(material.GetColor(ShadeColorId), tint * toneShade);
                block.SetColor(ShadeColorId, lookIsEye[i] ? Color.Lerp(c, WithAlpha(eyeColor * 0.6f, c.a), eyes) : c);
            }
            if (material.HasProperty(BaseColorId))
            {
                block.SetColor(BaseColorId, Multiply(material.GetColor(BaseColorId), tint * toneBase));
            }

            if (s != null && material.HasProperty(RimColorId))
            {
                // The rim is added on top of the material's rim, scaled by RimStrength and defect,
                // while the fresnel power moves toward the zombie value and the lighting mix
                // toward 0.
                block.SetColor(RimColorId, material.GetColor(RimColorId) + s.RimColor * (s.RimStrength * defect));
                block.SetFloat(RimFresnelPowerId, Mathf.Lerp(material.GetFloat(RimFresnelPowerId), s.RimFresnelPower, defect));
                block.SetFloat(RimLightingMixId, Mathf.Lerp(material.GetFloat(RimLightingMixId), 0f, defect));
            }

            // 目は、発光も赤くそろえる(赤く光って見える形)。
            if (lookIsEye[i] && material.HasProperty(EmissionColorId))
            {
                // Emission is also pulled toward eyeColor times eyeGlow, so the eyes read as
                // glowing red in the dark.
                block.SetColor(EmissionColorId, Color.Lerp(material.GetColor(EmissionColorId), eyeColor * eyeGlow, eyes));
            }

            renderer.SetPropertyBlock(block, index);
        }

        UpdateAura(s);
    }

    /// <summary>ゾンビの印(漂う粒子)。ゾンビ化していない時や、体を隠している時は止める。
    /// 止める時は、出し終わった粒子は消えていくまで残す。</summary>
    private void UpdateAura(ZombieLookSettings s)
    {
        // Stops emitting, without clearing particles already emitted, when there are no settings,
        // the aura is disabled, defect is 0.01 or less, or the body is absent or hidden.
        if (s == null || !s.AuraEnabled || defect <= 0.01f || holder == null || !holder.activeSelf)
        {
            if (aura != null && aura.isPlaying)
            {
                aura.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            return;
        }
        if (aura == null)
        {
            // Created lazily under extras, so Despawn destroys it along with the audio sources.
            aura = ZombieLook.CreateAura(extras.transform, s);
        }
        var emission = aura.emission;
        // Emission scales with defect; for example defect 0.5 gives half of AuraRate.
        emission.rateOverTime = s.AuraRate * defect;
        if (!aura.isPlaying)
        {
            aura.Play();
        }
    }

    private void ClearReferences()
    {
        holder = null;
        extras = null;
        modelAnimator = null;
        vrm = null;
        life = null;
        cameraLookTarget = null;
        currentLookTarget = null;
        spawnedUnit = null;
        storyVoices = null;
        aura = null;
        voiceSource = null;
        shotSource = null;
        flash = null;
        fireInterval = 0f;
        // 銃の置き場の参照も捨てる。
        weaponSockets = new List<GameObject>();
        lookRenderers.Clear();
        lookIndices.Clear();
        lookMaterials.Clear();
        lookIsEye.Clear();
    }

    private void OnDestroy()
    {
        // Ensures the holder and extras children are destroyed when the slot itself is destroyed.
        Despawn();
    }

    private static Color Multiply(Color a, Color b)
    {
        // Multiplies RGB by channel and keeps a's alpha.
        return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
