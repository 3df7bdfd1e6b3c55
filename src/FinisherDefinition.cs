/*
 * Holds the inspector settings for one finisher performance (who it applies to, outfits, voices,
 * faces, blinking, motion clips, placement and selection weight) and exposes them read-only. Three
 * methods carry logic: GetDuration derives the running time from the clips when none is set,
 * GetMatchScore rates how specifically the definition fits an enemy/ally pair, and IsPlayable
 * rejects definitions with no clips or no length. The catalog calls IsPlayable and GetMatchScore
 * while collecting candidates and reads Weight and AllyClip when drawing one.
 */
using UnityEngine;

/// <summary>
/// フィニッシャー演出の定義1件【仮置き】。
/// Asset メニューの「Defense/Finisher/Definition」から作る。
/// 中身を入れて、カタログの一覧に入れると使われる。
/// </summary>
[CreateAssetMenu(fileName = "Finisher", menuName = "Defense/Finisher/Definition")]
public class FinisherDefinition : ScriptableObject
{
    [Header("基本")]
    [Tooltip("演出を見分ける名前(英数字。ログに出す)")]
    [SerializeField] string id = "finisher";

    /// <summary>
    /// Checked twice: the catalog skips disabled definitions, and GetMatchScore returns -1 for
    /// them.
    /// </summary>
    [Tooltip("オフにすると、一覧に入っていても使われない(消さずに試しに止めたい時に使う)")]
    [SerializeField] bool isEnabled = true;

    /// <summary>
    /// A null slot is a wildcard: GetMatchScore skips its check and gives no point for it, and the
    /// catalog's level 1 ignores the enemy slot entirely.
    /// </summary>
    [Header("組み合わせ(空なら「誰でも」)")]
    [Tooltip("味方を倒した側のキャラクター。空なら、どの敵が倒しても使える")]
    [SerializeField] UnitData enemy;

    [Tooltip("倒された味方のキャラクター。空なら、どの味方が倒されても使える")]
    [SerializeField] UnitData ally;

    [Header("服【F-5】")]
    [Tooltip("演出用の敵の服の選び方。「選んでいる服に従う」は強化画面で選んだ服、「標準」はいつも標準の服、「指定」は下の Enemy Outfit")]
    [SerializeField] FinisherOutfitMode enemyOutfitMode = FinisherOutfitMode.FollowSelection;

    [Tooltip("Enemy Outfit Mode が「指定」の時に着せる服。敵のキャラクターの Outfits に入っている服を選ぶ")]
    [SerializeField] OutfitData enemyOutfit;

    [Tooltip("演出用の味方の服の選び方")]
    [SerializeField] FinisherOutfitMode allyOutfitMode = FinisherOutfitMode.FollowSelection;

    [Tooltip("Ally Outfit Mode が「指定」の時に着せる服。味方のキャラクターの Outfits に入っている服を選ぶ")]
    [SerializeField] OutfitData allyOutfit;

    [Header("ボイス【F-6】(空なら鳴らさない)")]
    [Tooltip("敵のボイス。複数入れると、演出のたびにランダムで1つ鳴る")]
    [SerializeField] AudioClip[] enemyVoices;

    [Tooltip("演出が始まってから、敵のボイスを鳴らすまでの時間(秒)")]
    [SerializeField, Min(0f)] float enemyVoiceDelay;

    [Tooltip("敵のボイスの音量(0〜1)")]
    [SerializeField, Range(0f, 1f)] float enemyVoiceVolume = 1f;

    [Tooltip("味方のボイス。複数入れると、演出のたびにランダムで1つ鳴る")]
    [SerializeField] AudioClip[] allyVoices;

    [Tooltip("演出が始まってから、味方のボイスを鳴らすまでの時間(秒)")]
    [SerializeField, Min(0f)] float allyVoiceDelay;

    [Tooltip("味方のボイスの音量(0〜1)")]
    [SerializeField, Range(0f, 1f)] float allyVoiceVolume = 1f;

    [Tooltip("オンにすると、味方の声を、そのキャラのボイスセットの高さ(ピッチ)で鳴らす。オフなら、声の高さを変えずに元の声のまま鳴らす(ほかのキャラの声を借りたボスで、演出の時だけ元の声にしたい時に使う)")]
    [SerializeField] bool allyUseVoiceSetPitch = true;

    [Header("味方の声の段階【VD-2】(空なら、上の「味方のボイス」を1つだけ鳴らす)")]
    [Tooltip("表情の変わり目に合わせて、味方の声の種類を変えていく。段階ごとに、候補からランダムに選んで鳴らす。1つでも声の入った段階があれば、上の「味方のボイス」は使わない")]
    [SerializeField] FinisherVoiceStep[] allyVoiceSteps;

    [Tooltip("声の段階で、前の声が鳴り終わってから、次の声までにあける最小の時間(秒)")]
    [SerializeField, Min(0f)] float allyVoiceStepGap = 0.4f;

    [Header("表情【F-7】(空なら変えない。VRM のキャラだけ)")]
    [Tooltip("演出用の敵の表情。始める時間の順に切り替わる。VRM でない敵(ふつうの敵)には効かない")]
    [SerializeField] FinisherExpression[] enemyExpressions;

    [Tooltip("演出用の味方の表情。始める時間の順に切り替わる")]
    [SerializeField] FinisherExpression[] allyExpressions;

    [Header("顔の細かい形【DS-2】(空なら変えない)")]
    [Tooltip("演出用の味方の顔の細かい形(ブレンドシェイプ)。標準の表情では出せない顔(目の光が消える、など)を足す。始まったら最後まで残る")]
    [SerializeField] FinisherBlendShape[] allyBlendShapes;

    [Header("涙【DS-3】(空なら出さない)")]
    [Tooltip("演出用の味方の目からこぼれる涙の見た目。空なら涙は出さない")]
    [SerializeField] FinisherTearSettings allyTears;

    [Tooltip("演出が始まってから、涙がこぼれ始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] float allyTearStartTime;

    [Header("まばたき【F-8】(VRM のキャラだけ)")]
    [Tooltip("オンにすると、演出用の敵がまばたきする。目を閉じる表情を出している間は止まる")]
    [SerializeField] bool enemyBlink = true;

    [Tooltip("オンにすると、演出用の味方がまばたきする")]
    [SerializeField] bool allyBlink = true;

    /// <summary>
    /// Initialized inline, so a new asset starts with the default blink timings.
    /// </summary>
    [Tooltip("まばたきの間隔や速さ(敵と味方で共通)")]
    [SerializeField] FinisherBlinkSettings blinkSettings = new FinisherBlinkSettings();

    [Header("絆モーション用の顔【BE-2】(フィニッシャーでは使わない)")]
    [Tooltip("絆モーションだけで使う、キャラの顔の設定(表情のゆらぎ・ループの戻り・目線・頬の赤み)。絆モーションとフィニッシャーの表情は別々にする決まりなので、フィニッシャーでは空のままにする")]
    [SerializeField] BondFaceSettings bondFace = new BondFaceSettings();

    [Header("動き")]
    [Tooltip("演出用の敵が再生する動き(人型 Humanoid の動き)。空なら、敵は出さない")]
    [SerializeField] AnimationClip enemyClip;

    /// <summary>
    /// The catalog also uses this clip as the key of its per-ally repeat history, so definitions
    /// sharing an ally clip count as the same motion.
    /// </summary>
    [Tooltip("演出用の味方が再生する動き(人型 Humanoid の動き)。空なら、味方は出さない")]
    [SerializeField] AnimationClip allyClip;

    [Tooltip("演出が始まってから、敵の動きを始めるまでの待ち時間(秒)。待っている間は動きの最初の姿勢で止まる")]
    [SerializeField, Min(0f)] float enemyStartDelay;

    [Tooltip("演出が始まってから、味方の動きを始めるまでの待ち時間(秒)")]
    [SerializeField, Min(0f)] float allyStartDelay;

    /// <summary>
    /// Speed divides the clip length in GetDuration; the 0.01 floor keeps that division finite for
    /// inspector values.
    /// </summary>
    [Tooltip("敵の動きの再生の速さ(1 = そのまま)")]
    [SerializeField, Min(0.01f)] float enemySpeed = 1f;

    [Tooltip("味方の動きの再生の速さ(1 = そのまま)")]
    [SerializeField, Min(0.01f)] float allySpeed = 1f;

    /// <summary>
    /// Any positive value wins outright in GetDuration, even if shorter than the clips.
    /// </summary>
    [Tooltip("演出の長さ(秒)。0 なら「待ち時間+動きの長さ」の長い方に合わせる")]
    [SerializeField, Min(0f)] float duration;

    [Tooltip("オンにすると、演出の長さが動きより長い時に、動きを最初からくりかえす。オフなら最後の姿勢で止まる")]
    [SerializeField] bool loopClips;

    [Tooltip("オンにすると、動きに入っている移動(ルートモーション)でモデルが動く。オフならその場で動く(位置合わせがしやすい)")]
    [SerializeField] bool applyRootMotion;

    [Tooltip("【FW-1】オンにすると、演出用の敵と味方の手から武器(GunSocket の銃)を外す。オフなら、ふだんの銃を持ったまま演出する")]
    [SerializeField] bool hideWeapons = true;

    [Header("位置と向き(基準点=倒れた味方。前=倒した敵のいる方向)")]
    [Tooltip("演出用の敵を置く位置(基準点から見た、メートル)")]
    [SerializeField] Vector3 enemyOffset = new Vector3(0f, 0f, 1f);

    [Tooltip("演出用の敵の向き(度)。0 = 前を向く、180 = 基準点(味方)の方を向く")]
    [SerializeField] float enemyYaw = 180f;

    [Tooltip("演出用の味方を置く位置(基準点から見た、メートル)")]
    [SerializeField] Vector3 allyOffset = Vector3.zero;

    [Tooltip("演出用の味方の向き(度)。0 = 敵の方を向く")]
    [SerializeField] float allyYaw;

    /// <summary>
    /// A value of 0 makes GetMatchScore return -1 and the catalog skip the definition; otherwise it
    /// is the relative share in the catalog's weighted draw.
    /// </summary>
    [Header("選ばれ方")]
    [Tooltip("同じくらい条件が合う演出が複数ある時の、選ばれやすさ(大きいほど選ばれやすい。0 なら選ばれない)")]
    [SerializeField, Min(0f)] float weight = 1f;

    public string Id { get { return id; } }
    public bool IsEnabled { get { return isEnabled; } }
    public UnitData Enemy { get { return enemy; } }
    public UnitData Ally { get { return ally; } }
    public AnimationClip EnemyClip { get { return enemyClip; } }
    public AnimationClip AllyClip { get { return allyClip; } }
    public float EnemyStartDelay { get { return enemyStartDelay; } }
    public float AllyStartDelay { get { return allyStartDelay; } }
    public float EnemySpeed { get { return enemySpeed; } }
    public float AllySpeed { get { return allySpeed; } }
    public bool LoopClips { get { return loopClips; } }
    public bool ApplyRootMotion { get { return applyRootMotion; } }
    public bool HideWeapons { get { return hideWeapons; } }
    public Vector3 EnemyOffset { get { return enemyOffset; } }
    public float EnemyYaw { get { return enemyYaw; } }
    public Vector3 AllyOffset { get { return allyOffset; } }
    public float AllyYaw { get { return allyYaw; } }
    public float Weight { get { return weight; } }

    // 服
    public FinisherOutfitMode EnemyOutfitMode { get { return enemyOutfitMode; } }
    public OutfitData EnemyOutfit { get { return enemyOutfit; } }
    public FinisherOutfitMode AllyOutfitMode { get { return allyOutfitMode; } }
    public OutfitData AllyOutfit { get { return allyOutfit; } }

    // ボイス
    public AudioClip[] EnemyVoices { get { return enemyVoices; } }
    public float EnemyVoiceDelay { get { return enemyVoiceDelay; } }
    public float EnemyVoiceVolume { get { return enemyVoiceVolume; } }
    public AudioClip[] AllyVoices { get { return allyVoices; } }
    public float AllyVoiceDelay { get { return allyVoiceDelay; } }
    public float AllyVoiceVolume { get { return allyVoiceVolume; } }
    public bool AllyUseVoiceSetPitch { get { return allyUseVoiceSetPitch; } }

    // 声の段階
    public FinisherVoiceStep[] AllyVoiceSteps { get { return allyVoiceSteps; } }
    public float AllyVoiceStepGap { get { return allyVoiceStepGap; } }

    // 表情
    public FinisherExpression[] EnemyExpressions { get { return enemyExpressions; } }
    public FinisherExpression[] AllyExpressions { get { return allyExpressions; } }

    // 顔の細かい形
    public FinisherBlendShape[] AllyBlendShapes { get { return allyBlendShapes; } }

    // 涙
    public FinisherTearSettings AllyTears { get { return allyTears; } }
    public float AllyTearStartTime { get { return allyTearStartTime; } }

    // まばたき
    public bool EnemyBlink { get { return enemyBlink; } }
    public bool AllyBlink { get { return allyBlink; } }
    public FinisherBlinkSettings BlinkSettings { get { return blinkSettings; } }

    // 絆モーション用の顔(フィニッシャーでは使わない)
    public BondFaceSettings BondFace { get { return bondFace; } }

    /// <summary>演出の長さ(秒)。設定が 0 なら、動きと待ち時間から決める。</summary>
    public float GetDuration()
    {
        // Example: enemy clip 3 s at speed 1.5 after a 0.5 s delay ends at 2.5 s; ally clip 2 s at
        // speed 1 after 1 s ends at 3 s; the result is 3 s.
        if (duration > 0f) return duration;
        // A missing clip counts as 0, so its delay alone never sets the length.
        float enemy = enemyClip != null ? enemyStartDelay + enemyClip.length / enemySpeed : 0f;
        float ally = allyClip != null ? allyStartDelay + allyClip.length / allySpeed : 0f;
        return Mathf.Max(enemy, ally);
    }

    /// <summary>
    /// 倒した敵(enemyData)・倒された味方(allyData)の組み合わせに、この演出が合うか。
    /// 合わなければ -1、合えば条件が細かいほど大きい点数(「誰でも」=0)を返す。
    /// </summary>
    public int GetMatchScore(UnitData enemyData, UnitData allyData)
    {
        // Disabled or zero-weight definitions never match.
        if (!isEnabled || weight <= 0f) return -1;
        // A set slot must equal the given unit exactly, so a null enemyData against a set enemy
        // slot fails.
        if (enemy != null && enemy != enemyData) return -1;
        if (ally != null && ally != allyData) return -1;
        // One point per set slot. Example: enemy set to X, ally empty: (X, Y) scores 1, (Z, Y)
        // gives -1; a definition with both slots empty scores 0 for any pair.
        int score = 0;
        if (enemy != null) score++;
        if (ally != null) score++;
        return score;
    }

    /// <summary>再生できるか(敵・味方の少なくとも一方に動きがあり、長さが 0 秒より長い)。</summary>
    public bool IsPlayable(out string reason)
    {
        if (enemyClip == null && allyClip == null)
        {
            reason = "敵と味方の動きが、両方とも未設定です。";
            return false;
        }
        // With duration 0 this catches a zero-length clip with no delay; a set duration always
        // passes.
        if (GetDuration() <= 0f)
        {
            reason = "演出の長さが 0 秒です。";
            return false;
        }

        // A null reason marks success; the catalog discards the text either way.
        reason = null;
        return true;
    }
}
