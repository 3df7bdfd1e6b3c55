/*
 * Holds the serialized settings of one tutorial line, edited in the Inspector or built in code
 * through the long constructor, and exposes them as read-only properties. Nothing here acts on the
 * values; it only stores them for the code that runs the tutorial.
 */
using System;
using UnityEngine;

/// <summary>
/// One line of the tutorial: who speaks, which text, what advances it, and
/// what the screen shows while it is up.
/// </summary>
[Serializable]
public class TutorialLine
{
	[Tooltip("ログに出す見分け用の名前(例:intro_1)。画面には出ない")]
	[SerializeField]
	string id;

	[Tooltip("話すキャラクター。名前(個人名)と顔の写真を、この UnitData から取る")]
	[SerializeField]
	UnitData speaker;

	[Tooltip("セリフの、文字の表(UI)のキー。【TU-4】空なら小窓を出さない(作戦目標だけを残して、ゲームの進み具合を待つ時に使う)")]
	[SerializeField]
	string textKey;

	[Tooltip("出した時にボイスを流すか。流すのは、話す人の VoiceSet の Voice Category の声(セリフの文と同じ声ではない。雰囲気づけ)")]
	[SerializeField]
	bool playVoice;

	[SerializeField]
	VoiceCategory voiceCategory;

	[Tooltip("何をしたら次のセリフへ進むか")]
	[SerializeField]
	TutorialTrigger advanceOn;

	[Tooltip("作戦目標(小窓の下の1行)の、文字の表のキー。空なら前の目標のまま")]
	[SerializeField]
	string objectiveKey;

	[Tooltip("オンなら、このセリフで作戦目標を消す")]
	[SerializeField]
	bool clearObjective;

	[Tooltip("【TU-4】オンなら、このセリフの間は準備の時間を止める(敵が来ない)。オフのセリフになったら、また進む")]
	[SerializeField]
	bool holdPrepare;

	[Tooltip("【TU-4】オンなら、Highlights の戦場の物(防衛ベース・ヘリ)にカメラを寄せ、このセリフの間は遊ぶ人がカメラを動かせないようにする")]
	[SerializeField]
	bool focusCamera;

	[Tooltip("【TU-4】Advance On が CombatStarted の時、何ウェーブ目以降の戦闘で進むか。0 ならどのウェーブでも")]
	[SerializeField]
	[Min(0f)]
	int minWave;

	[Tooltip("【TU-4】どんな時に出すか。合わない時は、このセリフを飛ばす")]
	[SerializeField]
	TutorialLineCondition condition;

	[Tooltip("【TU-4】オンなら、撤退ポイントなどの小窓(暗い幕)より手前に出し、作戦目標を画面の上の真ん中に出す。小窓が出ている間のセリフに使う")]
	[SerializeField]
	bool overPopups;

	[Tooltip("Advance On が Timer の時、何秒で次へ進むか(ゲームの時間ではなく、実際の秒。一時停止中も進む)")]
	[SerializeField]
	[Min(0.5f)]
	float seconds = 4f;

	[Tooltip("【TU-3】このセリフの間、光らせて指し示す物(2つまで)。空なら何も指さない")]
	[SerializeField]
	TutorialHighlightTarget[] highlights = new TutorialHighlightTarget[0];

	[Tooltip("【TU-4】カメラを寄せる時の距離(m)。仮置き")]
	[SerializeField]
	[Min(5f)]
	float focusDistance = 20f;

	[Tooltip("【TP-1】Focus Camera がオンの時、寄せたあとカメラを固定するか。オフなら、すーっと寄せるだけで、遊ぶ人はすぐに動かせる(最前線の全体を見せる時に使う)")]
	[SerializeField]
	bool lockCamera = true;

	/// <summary>
	/// Keeps the field initializer defaults: seconds 4, focusDistance 20, lockCamera true and an
	/// empty highlights array.
	/// </summary>
	public TutorialLine()
	{
	}

	public TutorialLine(
		string id,
		UnitData speaker,
		string textKey,
		TutorialTrigger advanceOn,
		float seconds,
		bool playVoice = false,
		VoiceCategory voiceCategory = global::VoiceCategory.Place,
		string objectiveKey = null,
		bool clearObjective = false,
		TutorialHighlightTarget[] highlights = null,
		bool holdPrepare = false,
		bool focusCamera = false,
		float focusDistance = 20f,
		int minWave = 0,
		TutorialLineCondition condition = TutorialLineCondition.Always,
		bool overPopups = false,
		bool lockCamera = true)
	{
		this.id = id;
		this.speaker = speaker;
		this.textKey = textKey;
		this.advanceOn = advanceOn;
		// seconds and focusDistance are stored as given, with no clamping to the Inspector
		// minimums.
		this.seconds = seconds;
		this.playVoice = playVoice;
		this.voiceCategory = voiceCategory;
		this.objectiveKey = objectiveKey;
		this.clearObjective = clearObjective;
		// A null argument becomes an empty array, so Highlights is never null after this
		// constructor.
		this.highlights = highlights ?? new TutorialHighlightTarget[0];
		this.holdPrepare = holdPrepare;
		this.focusCamera = focusCamera;
		this.focusDistance = focusDistance;
		this.minWave = minWave;
		this.condition = condition;
		this.overPopups = overPopups;
		this.lockCamera = lockCamera;
	}

	public string Id => id;
	public UnitData Speaker => speaker;
	public string TextKey => textKey;
	public bool PlayVoice => playVoice;
	public VoiceCategory VoiceCategory => voiceCategory;
	public TutorialTrigger AdvanceOn => advanceOn;
	public float Seconds => seconds;
	public string ObjectiveKey => objectiveKey;
	public bool ClearObjective => clearObjective;
	public TutorialHighlightTarget[] Highlights => highlights;
	public bool HoldPrepare => holdPrepare;
	public bool FocusCamera => focusCamera;
	public float FocusDistance => focusDistance;
	public bool LockCamera => lockCamera;
	public int MinWave => minWave;
	public TutorialLineCondition Condition => condition;
	public bool OverPopups => overPopups;
}
