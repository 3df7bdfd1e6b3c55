/*
 * Inspector settings for one face blend shape used in a finisher: which shape, how strong, when it
 * starts, how long it fades in, and an optional end time from which it fades out over the same
 * fade time.
 */
using System;
using UnityEngine;

[Serializable]
public class FinisherBlendShape
{
	[Tooltip("動かす形の名前(モデルの顔のメッシュにある名前を、そのまま書く。例:Fcl_EYE_Highlight_Hide)。その名前の形が無いモデルでは、何もしない")]
	[SerializeField]
	private string shapeName = "Fcl_EYE_Highlight_Hide";

	[Tooltip("形の強さ(0〜1。1 でいっぱいに出る)")]
	[SerializeField]
	[Range(0f, 1f)]
	private float weight = 1f;

	[Tooltip("演出が始まってから、この形を出し始めるまでの時間(秒)")]
	[SerializeField]
	[Min(0f)]
	private float startTime;

	[Tooltip("出し始めてから、いっぱいの強さになるまでにかける時間(秒)。0 ならパッと変わる")]
	[SerializeField]
	[Min(0f)]
	private float fadeTime = 0.5f;

	[Tooltip("【BE-2】この時間(演出が始まってから、秒)になったら、「いっぱいになるまでの時間」と同じだけかけて消していく。0 なら消さない(今までどおり、最後まで残る)")]
	[SerializeField]
	[Min(0f)]
	private float endTime;

	public string ShapeName => shapeName;

	public float Weight => weight;

	public float StartTime => startTime;

	public float FadeTime => fadeTime;

	public float EndTime => endTime;
}
