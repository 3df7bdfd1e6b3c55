/*
 * Drives the final chapter. When the final choice wave is reached, it plays a story event, either
 * the defection one or a choice with at least two options, and raises the resulting FinalChoice.
 * When the game ends, it maps that choice and the result to an ending, stores it to play at home
 * and, on the true ending, adds the final boss's missing shards. Create sets the final boss from
 * the run config.
 */
using UnityEngine;

public class FinalChapterDirector : MonoBehaviour
{
	private const string LogPrefix = "[終章]";

	private StoryCatalog catalog;

	private StoryPlayer player;

	private BossData finalBoss;

	private FinalChoice choice;

	private bool isFinalized;

	public static FinalChapterDirector Create(RunConfig config)
	{
		FinalChapterDirector director = new GameObject("FinalChapterDirector").AddComponent<FinalChapterDirector>();
		director.finalBoss = (config != null) ? config.FinalBoss : null;
		return director;
	}

	private void Awake()
	{
		catalog = StoryCatalog.Get();
	}

	private void OnEnable()
	{
		GameEvents.OnFinalChoiceReached += HandleFinalChoiceReached;
		GameEvents.OnGameEnded += HandleGameEnded;
	}

	private void OnDisable()
	{
		GameEvents.OnFinalChoiceReached -= HandleFinalChoiceReached;
		GameEvents.OnGameEnded -= HandleGameEnded;
	}

	private void HandleFinalChoiceReached(int waveNumber)
	{
		if (catalog == null)
		{
			Debug.LogWarning("[終章] StoryCatalog が無いので、いつもの撤退ポイントにします。", this);
			// None also makes HandleGameEnded do nothing, so a missing catalog or event produces
			// no ending.
			Decide(FinalChoice.None);
			return;
		}
		bool defection = AffectionService.IsDefectionReady(catalog.AffectionConfig);
		StoryEventKind storyEventKind = (defection ? StoryEventKind.FinalDefection : StoryEventKind.FinalChoice);
		StoryEventData storyEventData = StoryEventPicker.Pick(catalog, storyEventKind);
		if (storyEventData == null || (!defection && storyEventData.Choices.Count < 2))
		{
			Debug.LogWarning($"{"[終章]"} ウェーブ{waveNumber}:「{storyEventKind}」の会話が無いか、選択肢が2つ無いので、いつもの撤退ポイントにします。" + "Tools → Defense → ストーリー → シナリオを取り込む を確かめてください。", this);
			Decide(FinalChoice.None);
			return;
		}
		Debug.Log($"{"[終章]"} ウェーブ{waveNumber}の撤退ポイント:不信 {AffectionService.CountDistrust(catalog.AffectionConfig)}人" + "・離反の条件 " + (defection ? "満たした" : "満たしていない") + " → 会話 " + storyEventData.Id + " を流します。", this);
		if (player == null)
		{
			player = StoryPlayer.Create(catalog);
			player.transform.SetParent(base.transform, worldPositionStays: false);
		}
		player.Play(storyEventData, catalog.AffectionConfig, delegate
		{
			// With defection, the player's pick is ignored; otherwise index 0 means retreat and 1
			// means continue.
			Decide(defection ? FinalChoice.Defection : ChoiceFromIndex(player.LastChoiceIndex));
		}, true);
	}

	private static FinalChoice ChoiceFromIndex(int index)
	{
		return index switch
		{
			0 => FinalChoice.Retreat, 
			1 => FinalChoice.Continue, 
			_ => FinalChoice.None, 
		};
	}

	private void Decide(FinalChoice decided)
	{
		choice = decided;
		Debug.Log($"{"[終章]"} 決まったこと:{decided}", this);
		GameEvents.RaiseFinalChoiceDecided(decided);
	}

	private void HandleGameEnded(bool isVictory)
	{
		if (isFinalized || choice == FinalChoice.None)
		{
			return;
		}
		// Set before the test-stage check, so later game-end events are ignored either way.
		isFinalized = true;
		StoryEnding storyEnding = GetEnding(choice, isVictory);
		if (StageSelection.IsTestStage && !DevAffection.CountTestRaids)
		{
			Debug.Log($"{"[終章]"} テストの出撃なので、エンド({storyEnding})は記録しません(開発用:好感度 → テストの出撃でも数える でオンにできます)。", this);
			return;
		}
		if (storyEnding == StoryEnding.True)
		{
			RecruitFinalBoss();
		}
		StoryProgress.SetPendingEnding(storyEnding);
		Debug.Log($"{"[終章]"} エンドが決まりました:{storyEnding}(ホームに戻った時に流します)。", this);
	}

	/// <summary>
	/// Continue leads to the true ending on victory and to the fall ending on defeat.
	/// </summary>
	private static StoryEnding GetEnding(FinalChoice decided, bool isVictory)
	{
		switch (decided)
		{
		case FinalChoice.Retreat:
			return StoryEnding.Happy;
		case FinalChoice.Defection:
			return StoryEnding.Defection;
		default:
			if (!isVictory)
			{
				return StoryEnding.Fall;
			}
			return StoryEnding.True;
		}
	}

	private void RecruitFinalBoss()
	{
		if (finalBoss == null)
		{
			Debug.LogWarning("[終章] RunConfig の Final Boss が空なので、ラスボスを仲間にできませんでした。", this);
			return;
		}
		if (SaveManager.Data.IsBossUnlocked(finalBoss.Id))
		{
			Debug.Log($"{"[終章]"} {finalBoss.Id} は、もう仲間です。", this);
			return;
		}
		// Adds just the shards still missing; for example, 10 required and 4 held gives 6, and Max
		// keeps it from going negative.
		int amount = Mathf.Max(0, finalBoss.ShardsRequired - BossShardService.GetShards(finalBoss));
		BossShardService.Add(finalBoss, amount);
		Debug.Log($"{"[終章]"} トゥルーエンド:{finalBoss.Id} の欠片を {amount}個足して、仲間にしました。", this);
	}
}
