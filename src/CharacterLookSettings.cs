/*
 * Holds the values CharacterLook reads, as serialized private fields exposed through read-only
 * properties, so other code can read but not change them. An asset with the matching name under a
 * Resources folder is loaded once per play session; without one, a hidden instance using these
 * initializers is used.
 */
using UnityEngine;

// キャラクターの見た目(CharacterLook が使う値)をインスペクターで直すための設定。
// Project の Assets/Resources/CharacterLookSettings にアセットを置く
// (メニュー「Defense/キャラの陰影の設定」)。
// アセットがないときは、いま書いてあるとおりの値で動く(元の見た目と比べる時は LookEnabled を切る)。
[CreateAssetMenu(fileName = "CharacterLookSettings", menuName = "Defense/キャラの陰影の設定")]
public class CharacterLookSettings : ScriptableObject
{
    [Tooltip("オフにすると、VRM の元の見た目のまま(比べる時に使う)")]
    [SerializeField]
    private bool lookEnabled = true;

    /// <summary>
    /// Matched as case-sensitive substrings of the material name; a matching material gets no copy
    /// from Apply, though FixShadeColor can still tint it.
    /// </summary>
    [Header("対象にしない材質")]
    [Tooltip("名前にこの文字が入る材質は、何も変えない。目・まゆ・まつげ・口は、影や縁の光が付くと表情が崩れるため")]
    [SerializeField]
    private string[] skipNameKeywords = new string[] { "_EYE", "_FACE" };

    /// <summary>
    /// Unlike the skip list, matching materials still get the base-color tint on their shade and
    /// the GI and rim changes.
    /// </summary>
    [Tooltip("名前にこの文字が入る材質は、影は変えず、まわりの光と縁の光だけ変える。顔が暗くなりすぎないようにするため")]
    [SerializeField]
    private string[] keepShadeNameKeywords = new string[] { "Face_" };

    /// <summary>
    /// Compared with the grayscale of the shade color before any tint, and decides whether
    /// flatShadeTint or shadeTint is applied.
    /// </summary>
    [Header("影")]
    [Tooltip("影の色が、ほぼ白(=影が付かない)かを見分ける明るさ。髪は影の色が白になっていて、陰影が出なかった")]
    [SerializeField, Range(0f, 1f)]
    private float flatShadeLuminance = 0.95f;

    [Tooltip("影の色がほぼ白の材質の、影の色に掛ける色。少し青みのある影にして、空の光が回り込んだように見せる")]
    [SerializeField]
    private Color flatShadeTint = new Color(0.74f, 0.76f, 0.88f);

    [Tooltip("それ以外(もともと影の色がある服や肌)の、影の色に掛ける色。少し締めて、手足にも丸みを出す")]
    [SerializeField]
    private Color shadeTint = new Color(0.86f, 0.85f, 0.92f);

    /// <summary>
    /// Added to the material's current shift; the inspector keeps this within ±0.5, and the sum is
    /// clamped again to -1..1.
    /// </summary>
    [Tooltip("影の境目をずらす量。マイナスにすると影の範囲が広がる(-1〜1 に収める)")]
    [SerializeField, Range(-0.5f, 0.5f)]
    private float shadingShiftOffset = -0.08f;

    [Header("影の色を服の色にそろえる(CC-1)")]
    [Tooltip("灰色の絵に色を掛けて色を付けた服は、影の色に同じ色が掛かっておらず、日なたは色付き・日陰は灰色になっていた(向きで色が変わって見えた)。オンにすると、影の色にも同じ色を掛ける")]
    [SerializeField]
    private bool tintShadeWithBaseColor = true;

    /// <summary>
    /// At 0 every material with a base color qualifies, including white and gray, since their
    /// saturation of 0 meets the threshold.
    /// </summary>
    [Tooltip("基本の色の鮮やかさ(彩度 0〜1)がこれ以上の材質だけ、影の色にも掛ける。灰色・白の服(制服など)は、影の色がもともと作り込まれているので触らない(仮置き)")]
    [SerializeField, Range(0f, 1f)]
    private float baseTintMinSaturation = 0.2f;

    /// <summary>
    /// Written over the material's own value in every adjusted material.
    /// </summary>
    [Header("まわりの光")]
    [Tooltip("まわりの光を、どれだけ均一にするか(VRM の初期値は 0.9)。下げると、上は明るく下は暗くなり、体の丸みが出る")]
    [SerializeField, Range(0f, 1f)]
    private float giEqualization = 0.6f;

    [Header("縁の光(リムライト)")]
    [Tooltip("体の輪郭にうっすら乗せる光の色。基地の青い光る線に合わせた青")]
    [SerializeField]
    private Color rimColor = new Color(0.45f, 0.7f, 1f);

    /// <summary>
    /// At 0 the material's rim color, power and mix are all left unchanged.
    /// </summary>
    [Tooltip("輪郭の光の強さ。0で足さない。強すぎると光って見え、ボカシ(ブルーム)が出る")]
    [SerializeField, Range(0f, 1f)]
    private float rimStrength = 0.2f;

    [Tooltip("大きいほど、光が輪郭の細いところだけに付く")]
    [SerializeField, Range(0.5f, 10f)]
    private float rimFresnelPower = 4f;

    [Tooltip("縁の光を、まわりの明るさにどれだけ合わせるか。1だと日陰で消え、0だと日陰でも同じ強さで光る")]
    [SerializeField, Range(0f, 1f)]
    private float rimLightingMix = 0.6f;

    public bool LookEnabled => lookEnabled;
    public string[] SkipNameKeywords => skipNameKeywords;
    public string[] KeepShadeNameKeywords => keepShadeNameKeywords;
    public float FlatShadeLuminance => flatShadeLuminance;
    public Color FlatShadeTint => flatShadeTint;
    public Color ShadeTint => shadeTint;
    public float ShadingShiftOffset => shadingShiftOffset;
    public bool TintShadeWithBaseColor => tintShadeWithBaseColor;
    public float BaseTintMinSaturation => baseTintMinSaturation;
    public float GiEqualization => giEqualization;
    public Color RimColor => rimColor;
    public float RimStrength => rimStrength;
    public float RimFresnelPower => rimFresnelPower;
    public float RimLightingMix => rimLightingMix;
}
