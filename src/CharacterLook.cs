/*
 * Replaces the materials on a character's renderers with per-material copies whose shade color,
 * shading shift, global-illumination equalization and rim values are rewritten from a
 * CharacterLookSettings instance. Apply and FixShadeColor each walk the renderers under a root and
 * swap in copies built by GetAdjusted or GetShadeFixed, and both builders share
 * TintShadeWithBaseColor and NeedsShadeTint. Each path keeps its own dictionary from original
 * material to result, so one original yields at most one copy per path, and renderers using the
 * same original end up sharing that copy. Settings are loaded lazily once and, together with both
 * caches, cleared at the start of play.
 */
using System.Collections.Generic;
using UnityEngine;

// キャラクターの「見た目」のマテリアル設定。
// Principled BSDF の土台の上で、VRM に詰まっているアニメ絵用の影設定
// (MToon)を、まわりの明暗を出す形に置き換える。
// 1 体ずつ色を直すと見た目を揃えられないため、表示のたびに設定を被せる。
// インスペクターの設定(CharacterLookSettings、なければ既定値)を使う。
// 出来が悪いと見えたらこの 1 か所を差し替える(keep it simple)。
public static class CharacterLook
{
    /// <summary>
    /// Property IDs are looked up once and reused for every material read and write below.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_Color");
    private static readonly int ShadeColorId = Shader.PropertyToID("_ShadeColor");
    private static readonly int ShadingShiftFactorId = Shader.PropertyToID("_ShadingShiftFactor");
    private static readonly int GiEqualizationId = Shader.PropertyToID("_GiEqualization");
    private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
    private static readonly int RimFresnelPowerId = Shader.PropertyToID("_RimFresnelPower");
    private static readonly int RimLightingMixId = Shader.PropertyToID("_RimLightingMix");

    // 置き換えた材質(コピー)。同じ材質から作ったものは共有し、描く回数を減らす。
    private static readonly Dictionary<Material, Material> adjustedCache = new();

    // 影の色を服の色にそろえた材質(コピー)。同じ材質から作ったものは共有する。
    private static readonly Dictionary<Material, Material> shadeFixCache = new();

    /// <summary>
    /// Loaded on first use by GetSettings and kept until ResetStatics clears it.
    /// </summary>
    private static CharacterLookSettings settings;

    // Resources から読む設定アセットの名前
    private const string SettingsPath = "CharacterLookSettings";

    // 再生の始まりで初期化する
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Running at subsystem registration, before the first scene loads, this clears statics
        // that can survive between play sessions when domain reload is off, so settings are
        // re-read and copies rebuilt.
        settings = null;
        adjustedCache.Clear();
        shadeFixCache.Clear();
    }

    // キャラの材質を、見た目の設定を当てたコピーに差し替える。
    // 値はインスペクターの設定(CharacterLookSettings)から取る。
    public static void Apply(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // With LookEnabled off nothing is swapped here, not even the base-color shade tint,
        // because GetAdjusted is never reached.
        CharacterLookSettings s = GetSettings();
        if (!s.LookEnabled)
        {
            return;
        }

        // Passing true includes renderers on inactive children, so parts enabled later are covered
        // too.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            // Particle renderers under the root keep their original materials.
            if (renderers[i] is ParticleSystemRenderer)
            {
                continue;
            }

            // The array is edited locally and written back only when some slot changed, so
            // renderers whose materials all stay the same are not reassigned.
            Material[] materials = renderers[i].sharedMaterials;
            bool changed = false;

            for (int m = 0; m < materials.Length; m++)
            {
                // A null slot comes back as null and compares equal, so empty slots stay as they
                // are.
                Material look = GetAdjusted(materials[m], s);
                if (look != materials[m])
                {
                    materials[m] = look;
                    changed = true;
                }
            }

            if (changed)
            {
                renderers[i].sharedMaterials = materials;
            }
        }
    }

    // 影の色を服の色にそろえた材質に差し替える。
    // 設定でオフにしているときは何もしない。
    public static void FixShadeColor(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // This path is gated only on TintShadeWithBaseColor, not on LookEnabled, so it still runs
        // when the full look is turned off.
        CharacterLookSettings s = GetSettings();
        if (!s.TintShadeWithBaseColor)
        {
            return;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] is ParticleSystemRenderer)
            {
                continue;
            }

            Material[] materials = renderers[i].sharedMaterials;
            bool changed = false;

            for (int m = 0; m < materials.Length; m++)
            {
                Material fixed_ = GetShadeFixed(materials[m], s);
                if (fixed_ != materials[m])
                {
                    materials[m] = fixed_;
                    changed = true;
                }
            }

            if (changed)
            {
                renderers[i].sharedMaterials = materials;
            }
        }
    }

    // 影の色を服の色にそろえた材質。影に服の色を掛けない設定なら、もとの材質のまま。
    // 設定の対象(鮮やかなもの)以外は、ここで触らない。
    private static Material GetShadeFixed(Material original, CharacterLookSettings s)
    {
        if (original == null)
        {
            return null;
        }

        // The cached != null test catches copies Unity has already destroyed; those are rebuilt
        // and overwrite the stale entry.
        if (shadeFixCache.TryGetValue(original, out Material cached) && cached != null)
        {
            return cached;
        }

        Material result = original;
        // Only materials with a shade color that pass the saturation test are copied; others map
        // to themselves, and that mapping is cached too so later calls skip the checks.
        if (original.HasProperty(ShadeColorId) && NeedsShadeTint(original, s))
        {
            result = new Material(original);
            // The (CC) suffix marks copies from this path, while GetAdjusted names its copies with
            // (GR).
            result.name = original.name + " (CC)";
            // DontSave keeps the runtime copy out of saved scenes.
            result.hideFlags = HideFlags.DontSave;
            TintShadeWithBaseColor(result, s);
        }

        shadeFixCache[original] = result;
        return result;
    }

    private static CharacterLookSettings GetSettings()
    {
        if (settings == null)
        {
            // Looks for an asset named CharacterLookSettings in any Resources folder.
            settings = Resources.Load<CharacterLookSettings>(CharacterLook.SettingsPath);
            if (settings == null)
            {
                // 設定のアセットがない場合(既定値だけ使い、変更は残さない)
                settings = ScriptableObject.CreateInstance<CharacterLookSettings>();
                // The fallback instance is hidden and never saved; its field initializers supply
                // the default values.
                settings.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        return settings;
    }

    /// <summary>
    /// Builds or reuses the full-look copy for one material: materials without a shade color, or
    /// whose name contains a skip keyword, map to themselves, and names with a keep-shade keyword
    /// get a copy whose shade is changed only by the base-color tint.
    /// </summary>
    private static Material GetAdjusted(Material original, CharacterLookSettings s)
    {
        if (original == null)
        {
            return null;
        }

        if (adjustedCache.TryGetValue(original, out Material cached) && cached != null)
        {
            return cached;
        }

        Material result = original;
        if (original.HasProperty(ShadeColorId)
            && !CharacterLook.ContainsAny(original.name, s.SkipNameKeywords))
        {
            result = new Material(original);
            result.name = original.name + " (GR)";
            result.hideFlags = HideFlags.DontSave;
            // The third argument is false for keep-shade names, for example a material named
            // Face_Skin with the default keywords.
            CharacterLook.AdjustCopy(result, s, !CharacterLook.ContainsAny(original.name, s.KeepShadeNameKeywords));
        }

        adjustedCache[original] = result;
        return result;
    }

    /// <summary>
    /// Works in place on a copy, in this order: base-color tint, then the optional shade tint and
    /// shift, then GI equalization, then rim light.
    /// </summary>
    private static void AdjustCopy(Material material, CharacterLookSettings s, bool changeShade)
    {
        // 影の色がほぼ白の材質は、もともと影が付かない材質
        bool flatShade = material.GetColor(ShadeColorId).grayscale >= s.FlatShadeLuminance;

        // flatShade was measured before this tint because the tint can darken the shade and move
        // it below the threshold; a shade of 0.8 gray has grayscale 0.8, under the default 0.95,
        // so ShadeTint is chosen.
        CharacterLook.TintShadeWithBaseColor(material, s);

        if (changeShade)
        {
            Color shade = material.GetColor(CharacterLook.ShadeColorId);
            // Example: shade (0.8,0.8,0.8) on base (1,0.2,0.2) first becomes (0.8,0.16,0.16) and,
            // with the default ShadeTint (0.86,0.85,0.92), ends near (0.69,0.14,0.15); alpha is
            // kept.
            Color tint = flatShade ? s.FlatShadeTint : s.ShadeTint;
            material.SetColor(CharacterLook.ShadeColorId, new Color(
                shade.r * tint.r,
                shade.g * tint.g,
                shade.b * tint.b,
                shade.a));

            // 影に切り替わる位置を少し広げる
            if (material.HasProperty(CharacterLook.ShadingShiftFactorId))
            {
                // The sum is clamped to -1..1; for example -0.95 plus the default -0.08 gives
                // -1.03, which is stored as -1.
                float shift = material.GetFloat(CharacterLook.ShadingShiftFactorId) + s.ShadingShiftOffset;
                material.SetFloat(CharacterLook.ShadingShiftFactorId, Mathf.Clamp(shift, -1f, 1f));
            }
        }

        // 向きでも差を出す。GiEqualization を下げると、上は明るく下は暗くなる
        if (material.HasProperty(CharacterLook.GiEqualizationId))
        {
            // This overwrites the material's value instead of offsetting it, so every adjusted
            // material ends up with the same setting.
            material.SetFloat(CharacterLook.GiEqualizationId, s.GiEqualization);
        }

        // 輪郭の光(基地の青い光る線・設定で止められる)
        if (s.RimStrength > 0f && material.HasProperty(CharacterLook.RimColorId))
        {
            Color rim = material.GetColor(CharacterLook.RimColorId);
            // Rim light is added to the existing rim color, e.g. black plus (0.45,0.7,1) times 0.2
            // gives (0.09,0.14,0.2); a strength of 0 skips the whole block, leaving power and mix
            // as they were.
            material.SetColor(CharacterLook.RimColorId, rim + s.RimColor * s.RimStrength);
            material.SetFloat(CharacterLook.RimFresnelPowerId, s.RimFresnelPower);
            material.SetFloat(CharacterLook.RimLightingMixId, s.RimLightingMix);
        }
    }

    // 影の色を基本の色に掛けて色をそろえる(共有処理)。
    // 灰色の絵に基本の色を掛けて色を付けた服は、影の色に同じ色が掛かっておらず、
    // 日なたは色付き・日陰は灰色になる。灰色・白の服は、見た目を変えないように触らない。
    private static void TintShadeWithBaseColor(Material material, CharacterLookSettings s)
    {
        // Both GetShadeFixed's copy and AdjustCopy call this, so the condition is checked here as
        // well.
        if (!CharacterLook.NeedsShadeTint(material, s))
        {
            return;
        }

        // Multiplication is per channel, so a white base leaves the shade unchanged and a pure red
        // base zeroes the shade's green and blue.
        Color baseColor = material.GetColor(CharacterLook.BaseColorId);
        Color shade = material.GetColor(CharacterLook.ShadeColorId);
        material.SetColor(CharacterLook.ShadeColorId, new Color(
            shade.r * baseColor.r,
            shade.g * baseColor.g,
            shade.b * baseColor.b,
            shade.a));
    }

    // 影の色を服の色にそろえる対象(基本の色が条件より鮮やか)
    private static bool NeedsShadeTint(Material material, CharacterLookSettings s)
    {
        if (!s.TintShadeWithBaseColor || !material.HasProperty(CharacterLook.BaseColorId))
        {
            return false;
        }

        // Only saturation counts, not brightness: white (1,1,1) and mid gray have saturation 0 and
        // are skipped at the default 0.2, while (1,0.2,0.2) has 0.8 and qualifies.
        Color.RGBToHSV(material.GetColor(CharacterLook.BaseColorId), out _, out float saturation, out _);
        return saturation >= s.BaseTintMinSaturation;
    }

    // 文字の中に、指定した文字が入るか
    private static bool ContainsAny(string text, string[] keywords)
    {
        // A null keyword list matches nothing.
        if (keywords == null)
        {
            return false;
        }

        for (int i = 0; i < keywords.Length; i++)
        {
            // Empty entries are skipped so an empty string can't match every name; matching is a
            // case-sensitive substring search, so _eye would not match _EYE.
            if (!string.IsNullOrEmpty(keywords[i]) && text.Contains(keywords[i]))
            {
                return true;
            }
        }

        return false;
    }
}
