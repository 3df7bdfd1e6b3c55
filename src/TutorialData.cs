/*
 * Holds the tutorial's authored settings as a ScriptableObject asset made from the
 * "Defense/Tutorial Data" menu: the ordered lines, the text reveal speed, the ring material, a
 * data version, the camera-move distance, the base-protection wave and floor, and an alert line.
 * Every field is private and serialized, and each is exposed only through a get-only property.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// チュートリアルの中身: セリフの並び・文字の出る速さ・カメラ操作の条件・ベースの守りの設定。
/// </summary>
[CreateAssetMenu(fileName = "TutorialData", menuName = "Defense/Tutorial Data")]
public class TutorialData : ScriptableObject
{
    /// <summary>セリフの並び。上から順に出す。</summary>
    [Tooltip("セリフの並び。上から順に出す")]
    [SerializeField]
    private List<TutorialLine> lines = new List<TutorialLine>();

    /// <summary>
    /// 文字を1秒に何文字ずつ出すか(0 ならすぐ全部出す)。仮置き。
    /// </summary>
    [Tooltip("文字を1秒に何文字ずつ出すか(読み始めやすくするため。0 ならすぐ全部出す)。仮置き")]
    [SerializeField]
    [Min(0f)]
    private float charactersPerSecond = 45f;

    /// <summary>戦場の物(防衛ベース・ヘリ)のまわりに描く輪の線のマテリアル。アビリティの範囲の円の線と同じ物。</summary>
    [Tooltip("【TU-3】戦場の物(防衛ベース・ヘリ)のまわりに描く輪の線のマテリアル。アビリティの範囲の円と同じ物(Assets/Data/Abilities/AbilityLine.mat)")]
    [SerializeField]
    private Material groundRingMaterial;

    /// <summary>TutorialSetup が作った時の版。ツールの版より古いと、並びを作り直す(手で変えない)。</summary>
    [Tooltip("TutorialSetup が作った時の版。ツールの版より古いと、並びを作り直す(手で変えない)")]
    [SerializeField]
    private int dataVersion;

    /// <summary>セリフの並び。上から順に出す。</summary>
    public IReadOnlyList<TutorialLine> Lines
    {
        get
        {
            // Handed out as IReadOnlyList, so readers see the list's order without an Add or
            // Remove through this type.
            return lines;
        }
    }

    /// <summary>1秒に出す文字の数。</summary>
    public float CharactersPerSecond
    {
        get
        {
            // In TutorialCommsPanel the reveal only runs when the speed passed to Create is above
            // zero, so 0 shows each line whole at once.
            return charactersPerSecond;
        }
    }

    /// <summary>作った時の版(ツールが入れる)。</summary>
    public int DataVersion
    {
        get
        {
            // Zero until a tool writes it, since the field has no initializer.
            return dataVersion;
        }
    }

    /// <summary>輪の線のマテリアル。</summary>
    public Material GroundRingMaterial
    {
        get
        {
            return groundRingMaterial;
        }
    }

    /// <summary>「カメラを動かしたら進む」セリフの完了条件: カメラを合わせて何 m 動かしたら進むか(少しだけ触って終わらないように)。仮置き。</summary>
    [Tooltip("【TP-1】「カメラを動かしたら進む(CameraMoved)」セリフで、合わせて何 m 動かしたら進むか。少しだけ触って終わらず、動く様子が分かるくらい。仮置き")]
    [SerializeField]
    [Min(0.5f)]
    private float cameraMoveDistance = 10f;

    /// <summary>何ウェーブ目まで防衛ベースの耐久を下限で止めるか(0=守らない)。仮置き。</summary>
    [Tooltip("【TP-2】ベースの守り:何ウェーブ目まで、防衛ベースの耐久を下限で止めるか(0 なら守らない)。操作を覚える前に、空いたベースを落とされないため")]
    [SerializeField]
    [Min(0f)]
    private int protectUntilWave = 1;

    /// <summary>ベースの守りの下限: 最大の何割より下げないか(0..1)。仮置き。</summary>
    [Tooltip("【TP-2】ベースの守りの間、耐久を最大の何割より下げないか(0.25 なら 25%)。仮置き")]
    [SerializeField]
    [Range(0f, 1f)]
    private float baseProtectFloor = 0.25f;

    /// <summary>守りの間に、誰もいないベースが攻撃された時に割り込んで出すセリフ。</summary>
    [Tooltip("【TP-2】守りの間に、誰もいないベースが攻撃された時に割り込んで出すセリフ(ベースごとに1回)。Seconds の秒数だけ出し、そのベースに配置したら早めに消す。進み方の欄は使わない")]
    [SerializeField]
    private TutorialLine attackAlert = new TutorialLine();

    /// <summary>「カメラを合わせて何 m 動かしたら進むか」(少しで終わらないように)。</summary>
    public float CameraMoveDistance
    {
        get
        {
            return cameraMoveDistance;
        }
    }

    /// <summary>守りの終わり: 何ウェーブ目まで(0 なら守らない)。</summary>
    public int ProtectUntilWave
    {
        get
        {
            // The Min attribute only limits Inspector edits. It does not clamp values set by other
            // means.
            return protectUntilWave;
        }
    }

    /// <summary>守りの下限[0..1]。</summary>
    public float BaseProtectFloor
    {
        get
        {
            // As a fraction of maximum, 0.25 means 25 percent. The Range attribute limits only
            // Inspector edits.
            return baseProtectFloor;
        }
    }

    /// <summary>守りの間の急報。</summary>
    public TutorialLine AttackAlert
    {
        get
        {
            // Created with the asset, so it is never null unless serialization data replaces it.
            return attackAlert;
        }
    }
}
