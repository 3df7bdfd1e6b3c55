/*
 * Carries two lighting values for a backdrop room, an ambient colour and a sky reflection
 * strength, for other code to read. It applies nothing by itself.
 */
using UnityEngine;

/// <summary>
/// 背景の部屋の環境光。部屋のプレハブの一番上に付けておくと、その部屋を映している間だけ
/// 環境光と反射の強さをここの値に差し替える(AmbientOverride)。
/// </summary>
public class StoryBackdropLighting : MonoBehaviour
{
    [Tooltip("部屋の環境光の色(明るさも色に含める)【仮置き】")]
    [SerializeField] private Color ambientColor = new Color(0.32f, 0.36f, 0.42f, 1f);

    [Tooltip("空の反射の強さ(0 = 映り込み無し、1 = そのまま)【仮置き】")]
    [SerializeField, Range(0f, 1f)] private float skyReflection = 0.5f;

    public Color AmbientColor => ambientColor;
    public float SkyReflection => skyReflection;
}
