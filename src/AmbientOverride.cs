using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 部屋の環境光(球面調和係数)と反射の強さを、演出の間だけ差し替える係り。
/// 差し替えは積み重ねられ、最後に積んだものが効く。
/// すべての差し替えを外したら、差し替える前の光に戻る
/// </summary>
public static class AmbientOverride
{
    private class Entry
    {
        public Object Owner;
        public SphericalHarmonicsL2 Ambient;
        public float Reflection;
    }

    private const string LogPrefix = "[環境光]";

    private static readonly List<Entry> entries = new List<Entry>();
    private static SphericalHarmonicsL2 baseAmbient;
    private static float baseReflection;
    private static bool hasBase;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        entries.Clear();
        hasBase = false;
    }

    /// <summary>
    /// 差し替えを積む(同じ owner のものは外してから積む)。最初の1つを積む時に、今の値を覚える
    /// </summary>
    public static void Push(Object owner, Color color, float reflection)
    {
        // A null owner could never be removed by Pop, so it is rejected.
        if (owner == null) return;
        // Destroyed owners are purged before the count check, so a stack holding only dead entries
        // counts as empty and the ambient base is recaptured.
        RemoveDestroyed();
        // The base is captured before the first override is written; capturing later would save an
        // override as the "normal" light.
        if (entries.Count == 0) CaptureBase();
        // Removing any existing entry for this owner and adding the new one at the end makes a
        // repeated Push move it to the top instead of duplicating it.
        Remove(owner);
        SphericalHarmonicsL2 ambient = default;
        ambient.AddAmbientLight(color.linear);
        entries.Add(new Entry { Owner = owner, Ambient = ambient, Reflection = reflection });
        ApplyTop();
    }

    /// <summary>
    /// owner の差し替えを外す(すべて外れたら ふだんの光に戻す)
    /// </summary>
    public static void Pop(Object owner)
    {
        // Pop for an owner that is not in the stack leaves the lighting untouched.
        if (!Remove(owner)) return;
        RemoveDestroyed();
        if (entries.Count > 0)
        {
            ApplyTop();
            return;
        }
        if (hasBase)
        {
            // Only restored when a base was captured, so an extra Pop cannot write stale values.
            RenderSettings.ambientProbe = baseAmbient;
            RenderSettings.reflectionIntensity = baseReflection;
            hasBase = false;
            Debug.Log($"{LogPrefix} 部屋の光を使う画面が無くなったので、ふだんの環境光に戻しました(明るさ {Brightness(baseAmbient):0.###})。");
        }
    }

    /// <summary>
    /// 差し替える前の値を覚える。環境光を空から作り直してから覚え、
    /// 作り直す前と明るさが大きく違えば記録に残す
    /// </summary>
    private static void CaptureBase()
    {
        // Measured before the environment is rebuilt so the rebuilt value can be compared against
        // it.
        float fromAmbient = Brightness(RenderSettings.ambientProbe);
        // Reflection intensity is read before UpdateEnvironment, and kept if a base is still held,
        // since the current value may then belong to a destroyed owner's override.
        if (!hasBase) baseReflection = RenderSettings.reflectionIntensity;
        DynamicGI.UpdateEnvironment();
        baseAmbient = RenderSettings.ambientProbe;
        float settled = Brightness(baseAmbient);
        // The 0.05 threshold only decides whether to log. The rebuilt probe is always used as the
        // base.
        if (float.IsNaN(fromAmbient) || float.IsInfinity(fromAmbient) || Mathf.Abs(fromAmbient - settled) > 0.05f)
        {
            Debug.Log($"{LogPrefix} ふだんの環境光がおかしかったので、空から作り直しました(明るさ {fromAmbient:0.###} → {settled:0.###})。");
        }
        hasBase = true;
    }

    private static void ApplyTop()
    {
        Entry top = entries[entries.Count - 1];
        RenderSettings.ambientProbe = top.Ambient;
        RenderSettings.reflectionIntensity = top.Reflection;
    }

    private static bool Remove(Object owner)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            // Reference comparison still matches an owner that Unity has destroyed, where == null
            // would report true.
            if (object.ReferenceEquals(entries[i].Owner, owner))
            {
                entries.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 外されずに壊された owner の差し替えを、積み重ねから外す
    /// </summary>
    private static void RemoveDestroyed()
    {
        // Unity's overloaded == treats destroyed objects as null, which catches owners destroyed
        // without calling Pop.
        entries.RemoveAll(entry => entry.Owner == null);
    }

    private static float Brightness(SphericalHarmonicsL2 probe)
    {
        // Index [channel, 0] is the constant term of each RGB channel, so this is the brightest
        // channel's overall level.
        return Mathf.Max(Mathf.Abs(probe[0, 0]), Mathf.Abs(probe[1, 0]), Mathf.Abs(probe[2, 0]));
    }
}
