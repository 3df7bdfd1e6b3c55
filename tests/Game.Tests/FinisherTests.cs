/*
 * Checks the finisher motions played when an ally falls. It covers the director's timing of pose,
 * face and voice, how the catalog picks a definition, the trial range's single viewable finisher
 * and respawn delay, the bond motion viewer opened from the records, and the studio scene that
 * plays a finisher on Space. WithModel gives a unit's prefab a humanoid VRM model, Motion builds a
 * definition with a clip of a given length, a sad face from 0.5 s and an optional voice at 0.3 s,
 * and Spawn creates and initializes a unit. Scenes are built on inactive roots that are configured
 * first and then activated. Timing checks count 60 frames a second, so 15 frames are 0.25 s.
 */
using System.Collections.Generic;
using System.Linq;
using UniVRM10;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class FinisherTests
{
    /// <summary>
    /// The VRM preset key whose weight shows whether the sad face is on.
    /// </summary>
    private static readonly ExpressionKey SadFace = ExpressionKey.CreateFromPreset(ExpressionPreset.sad);

    /// <summary>Gives the unit's prefab its model: ModelRoot with a humanoid Animator and the VRM component.</summary>
    private static UnitData WithModel(UnitData unit)
    {
        var model = new GameObject("ModelRoot");
        model.transform.SetParent(unit.Prefab.transform, false);
        // The Animator gets an avatar built for the unit's id, giving the finisher clips a
        // humanoid model to play on.
        model.AddComponent<Animator>().avatar = Engine.CreateAvatar(unit.Id);
        model.AddComponent<Vrm10Instance>();
        return unit;
    }

    /// <summary>A finisher (or bond motion) of the ally alone: its pose clip, a sad face from 0.5 s, a voice at 0.3 s.</summary>
    private static FinisherDefinition Motion(string id, UnitData ally, float length, AudioClip voice = null)
    {
        // A fade time of 0 turns the face fully on at 0.5 s, so its weight reads 0 before and 1
        // after.
        var face = new FinisherExpression().Set("face", FinisherFace.Sad).Set("startTime", 0.5f).Set("fadeTime", 0f);
        return ScriptableObject.CreateInstance<FinisherDefinition>().Set("id", id).Set("ally", ally)
            .Set("allyClip", Engine.CreateAnimationClip(id, length)).Set("allyExpressions", new[] { face })
            .Set("allyVoices", voice != null ? new[] { voice } : null).Set("allyVoiceDelay", 0.3f).Set("allyBlink", false);
    }

    private static FinisherCatalog Catalog(params FinisherDefinition[] definitions)
    {
        return ScriptableObject.CreateInstance<FinisherCatalog>().Set("definitions", new List<FinisherDefinition>(definitions));
    }

    private static Unit Spawn(UnitData data, UnitForm form, Vector3 position)
    {
        Unit unit = Object.Instantiate(data.Prefab, position, Quaternion.identity);
        // Initialize must succeed, so a unit that fails to set up stops the test here rather than
        // later.
        Assert.True(unit.Initialize(data, form));
        return unit;
    }

    [Fact]
    public void AnAllyKilledByAnEnemyPlaysItsFinisherPoseFaceAndVoiceToTheEnd()
    {
        Engine.Boot();
        TestKit.BehindTheTrial();
        UnitData ar = WithModel(BattleScene.MakeUnit("ar", hp: 50f, attack: 0f, range: 1f));
        UnitData brute = BattleScene.MakeUnit("brute", hp: 1000f, attack: 100f, range: 2f, moveSpeed: 0f);
        // 4410 samples at 44100 Hz make a 0.1 s mono clip, used only to be found in the played
        // audio log.
        AudioClip cry = AudioClip.Create("cry", 4410, 1, 44100, false);
        FinisherCatalog catalog = Catalog(Motion("ar_down", ar, 2f, cry));
        Engine.AddScene("BattleCore", () =>
        {
            var systems = new GameObject("Systems");
            // Components are added while the root is inactive, so the catalog is set before the
            // director's Awake and OnEnable run on activation.
            systems.SetActive(false);
            systems.AddComponent<FinisherDirector>().Set("catalog", catalog);
            systems.AddComponent<VoicePlayer>();
            systems.SetActive(true);
        });
        SceneManager.LoadScene("BattleCore");
        Engine.Frame();
        var director = Object.FindAnyObjectByType<FinisherDirector>();

        Unit ally = Spawn(ar, UnitForm.Ally, Vector3.zero);
        // The brute stands 1.5 units away, inside its 2-unit range, and cannot move; its attack of
        // 100 faces the ally's 50 HP.
        Spawn(brute, UnitForm.NormalEnemy, new Vector3(0f, 0f, 1.5f));
        Assert.True(Engine.FramesUntil(() => ally == null, 60));
        Assert.True(director.IsPlaying);
        GameObject host = GameObject.Find("Finisher_ar_down");
        Vrm10Instance face = host.GetComponentInChildren<Vrm10Instance>();
        Assert.Equal("味方_ar", face.name);                                   // the fallen ally's model stands in

        Engine.Frames(15);                                                    // 0.25 s
        // At 0.25 s the face due at 0.5 s and the voice due at 0.3 s have not started yet.
        Assert.Equal(0f, face.Runtime.Expression.GetWeight(SadFace));
        Assert.DoesNotContain(Engine.PlayedAudioLog, p => p.Clip == cry);
        Engine.Frames(30);                                                    // 0.75 s: the voice and the sad face
        Assert.Equal(1f, face.Runtime.Expression.GetWeight(SadFace));
        // The voice has played once and not repeated.
        Assert.Single(Engine.PlayedAudioLog, p => p.Clip == cry);
        Assert.True(director.IsPlaying);
        // 45 frames in, at 0.75 s, the 2 s clip needs about 75 frames more; the cap of 90 leaves a
        // margin.
        Assert.True(Engine.FramesUntil(() => !director.IsPlaying, 90));      // ends with its 2 s clip
        Assert.True(host == null);
        Assert.True(Time.time >= 2f);
    }

    [Fact]
    public void ThePickPrefersTheClosestMatchAvoidsRepeatsAndNeedsAnEnemyKill()
    {
        Engine.Boot();
        TestKit.BehindTheTrial();
        UnitData ar = WithModel(BattleScene.MakeUnit("ar"));
        UnitData smg = BattleScene.MakeUnit("smg");
        UnitData brute = BattleScene.MakeUnit("brute");
        FinisherDefinition anyone = Motion("anyone", null, 1f);
        FinisherDefinition arOnly = Motion("ar_any", ar, 1f);
        FinisherDefinition arOther = Motion("ar_other", ar, 1f);
        FinisherDefinition pair = Motion("brute_ar", ar, 1f).Set("enemy", brute);
        FinisherDefinition off = Motion("off", ar, 1f).Set("enemy", brute).Set("isEnabled", false);
        // It has no id and no clips, and although it names smg as the ally it is never picked: the
        // smg pick below falls through to anyone's.
        FinisherDefinition broken = ScriptableObject.CreateInstance<FinisherDefinition>().Set("ally", smg);   // no clips
        FinisherCatalog catalog = Catalog(anyone, arOnly, arOther, pair, off, broken);

        // pair names both brute and ar, so it ranks above arOnly, arOther and anyone; off names
        // both too but is disabled.
        Assert.True(catalog.TryPick(brute, ar, out FinisherDefinition picked));
        Assert.Equal(pair, picked);                                           // enemy and ally both named
        Assert.True(catalog.TryPick(brute, ar, out picked));
        Assert.Equal(pair, picked);                                           // the only one of its rank repeats
        // With two definitions of the same rank, the pick avoids the last one used, so two picks
        // return both.
        var seen = new HashSet<FinisherDefinition>();
        for (int i = 0; i < 2; i++)
        {
            Assert.True(catalog.TryPick(smg, ar, out picked));                // another enemy: the ally's own
            seen.Add(picked);
        }
        Assert.Equal(new[] { arOnly, arOther }.ToHashSet(), seen);            // not the same motion twice running
        Assert.True(catalog.TryPick(brute, smg, out picked));
        Assert.Equal(anyone, picked);                                         // nothing for smg: anyone's

        Engine.AddScene("BattleCore", () =>
        {
            var systems = new GameObject("Systems");
            systems.SetActive(false);
            systems.AddComponent<FinisherDirector>().Set("catalog", Catalog(arOnly));
            systems.SetActive(true);
        });
        SceneManager.LoadScene("BattleCore");
        Engine.Frame();
        var director = Object.FindAnyObjectByType<FinisherDirector>();
        // The killer is an ally, so no finisher plays.
        Spawn(ar, UnitForm.Ally, Vector3.zero).TakeDamage(1000f, Spawn(smg, UnitForm.Ally, Vector3.back));   // not an enemy's hand
        Assert.False(director.IsPlaying);
        Unit ally = Spawn(ar, UnitForm.Ally, Vector3.zero);
        director.PlaysFinishers = false;                                      // turned off in the range
        // An enemy kills the ally, yet nothing plays because PlaysFinishers is false.
        ally.TakeDamage(1000f, Spawn(brute, UnitForm.NormalEnemy, Vector3.forward));
        Assert.False(director.IsPlaying);
    }

    [Fact]
    public void InTheTrialRangeOnlyTheViewableFinisherPlaysAndTheAllyWaitsForIt()
    {
        Engine.Boot();
        // No BehindTheTrial call here, so the trial settings added below apply.
        UnitData ar = WithModel(BattleScene.MakeUnit("ar", hp: 50f, attack: 0f, range: 1f));
        UnitData brute = BattleScene.MakeUnit("brute", hp: 1000f, attack: 100f, range: 1.5f, moveSpeed: 3f);
        FinisherDefinition viewable = Motion("ar_view", ar, 5f);
        // The trial settings name the one finisher that may play, over the range's own catalog.
        Engine.AddResource("TrialSettings", ScriptableObject.CreateInstance<TrialSettings>().Set("viewableFinisher", viewable));
        Engine.AddScene("TrainingRange", () =>
        {
            var root = new GameObject("Range");
            root.SetActive(false);
            var finishers = root.AddComponent<FinisherDirector>().Set("catalog", Catalog(Motion("ar_other", ar, 1f)));
            // The ally stands at the origin, between the brutes' spawn point at z 12 and the HQ at
            // z -6.
            root.AddComponent<TrainingRangeDirector>()
                .Set("fallbackUnit", ar).Set("enemyData", brute).Set("spawnWidth", 0f)
                .Set("goal", StoryKit.Point("HQ", new Vector3(0f, 0f, -6f)).gameObject.AddComponent<Headquarters>())
                .Set("allyPoint", StoryKit.Point("AllyPoint", Vector3.zero))
                .Set("enemySpawnPoint", StoryKit.Point("EnemySpawn", new Vector3(0f, 0f, 12f)))
                .Set("finisherDirector", finishers);
            root.SetActive(true);
        });
        SceneManager.LoadScene("TrainingRange");
        Engine.Frame();
        var range = Object.FindAnyObjectByType<TrainingRangeDirector>();
        range.SetAttackLevel(2);                                              // the ATK FULL button
        Unit first = range.Ally;

        // 600 frames leave time for a brute to walk the 12 units at speed 3 and kill the ally.
        Assert.True(Engine.FramesUntil(() => first == null, 600));
        Assert.NotNull(GameObject.Find("Finisher_ar_view"));                  // the trial's one, not the catalog's
        Engine.Frames(240);                                                   // 4 s: past the 3 s respawn time
        Assert.True(range.IsSlotInFinisher(0));
        Assert.True(range.Ally == null);
        Assert.True(Engine.FramesUntil(() => range.Ally != null, 300));        // after the 5 s finisher and 3 s more
        // A Time.time of at least 8 shows the respawn waited for the whole 5 s finisher and not
        // just the 3 s respawn time.
        Assert.True(Time.time >= 8f);
    }

    [Fact]
    public void TheRecordsOpenTheUnlockedBondMotionsOnTheUpgradeScreenAndComeBack()
    {
        Engine.Boot();
        UnitData ar = WithModel(BattleScene.MakeUnit("ar"));
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        // The force config lists ar, so the records and the upgrade screen have a unit to show.
        var force = ScriptableObject.CreateInstance<ForceConfig>().Set("units", new[] { new ForceConfig.UnitEntry().Set("unit", ar) });
        Story.Catalog(config).Set("forceConfig", force);
        var entries = new List<BondMotionEntry>
        {
            new BondMotionEntry().Set("title", "Smile").Set("unit", ar).Set("requiredStage", AffectionStage.Trust).Set("motion", Motion("smile", ar, 1f)),
            new BondMotionEntry().Set("title", "Hug").Set("unit", ar).Set("requiredStage", AffectionStage.Close).Set("motion", Motion("hug", ar, 1f)),
            new BondMotionEntry().Set("title", "Vow").Set("unit", ar).Set("requiredStage", AffectionStage.Bond).Set("motion", Motion("vow", ar, 1f)),
        };
        Engine.AddResource(BondMotionCatalog.ResourceName, ScriptableObject.CreateInstance<BondMotionCatalog>().Set("entries", entries));
        Story.Strings("UI", "ar", "AR", "records.tab.bond", "BOND", "records.bond.view", "VIEW", "records.bond.progress", "{0}/{1} seen");
        // 50 affection reaches Close, which unlocks Smile at Trust and Hug at Close but not Vow at
        // Bond.
        AffectionService.Add(config, "ar", 50);                               // Close: two of the three

        Engine.AddScene("HomeScene", () =>
        {
            Transform canvas = StoryKit.Canvas("HomeCanvas");
            var hub = StoryKit.Button(canvas, "RECORDS");
            // The RECORDS button opens the records through StoryRecordsOpener.
            hub.onClick.AddListener(hub.gameObject.AddComponent<StoryRecordsOpener>().Open);
            var upgrade = new GameObject("Upgrade", typeof(RectTransform));
            // The upgrade screen starts hidden; the navigator shows it when VIEW moves to
            // UnitUpgrade.
            upgrade.SetActive(false);
            upgrade.transform.SetParent(canvas, false);
            var panel = new GameObject("ViewerPanel", typeof(RectTransform));
            panel.transform.SetParent(upgrade.transform, false);
            var viewer = upgrade.AddComponent<FinisherViewer>().Set("viewerPanel", panel)
                .Set("nextButton", StoryKit.Button(panel.transform, "NEXT")).Set("closeButton", StoryKit.Button(panel.transform, "CLOSE"))
                .Set("titleText", StoryKit.Text(panel.transform, "")).Set("countText", StoryKit.Text(panel.transform, ""));
            var template = new GameObject("UnitButton", typeof(RectTransform)).AddComponent<UnitSelectButton>();
            template.transform.SetParent(upgrade.transform, false);
            upgrade.AddComponent<UpgradeScreenController>().Set("units", new List<UnitData> { ar }).Set("finisherViewer", viewer)
                .Set("upgradeRow", upgrade.AddComponent<UpgradeRowView>()).Set("buttonContainer", upgrade.transform).Set("buttonTemplate", template);
            // The navigator shows one screen's objects at a time, so opening the upgrade screen
            // hides the hub and its RECORDS button.
            new GameObject("Home").AddComponent<HomeNavigator>().Set("screens", new[]
            {
                new HomeScreenEntry().Set("screen", HomeScreenId.Hub).Set("objects", new[] { hub.gameObject }),
                new HomeScreenEntry().Set("screen", HomeScreenId.UnitUpgrade).Set("objects", new[] { upgrade }),
            });
        });
        SceneManager.LoadScene("HomeScene");
        // Two frames let the scene's objects start before the first click.
        Engine.Frames(2);

        Assert.True(Engine.ClickButton("RECORDS"));
        Assert.True(Engine.ClickButton("BOND"));
        Assert.Contains("2/3 seen", Engine.ScreenText());
        Assert.True(Engine.ClickButton("VIEW"));
        Engine.Frames(2);
        string screen = Engine.ScreenText();
        Assert.Contains("Smile", screen);
        Assert.Contains("1 / 2", screen);                                     // the locked one is not listed
        Assert.DoesNotContain("[RECORDS]", screen);
        // Each shown motion gets a host named FinisherView_ followed by its id.
        Assert.NotNull(GameObject.Find("FinisherView_smile"));
        Assert.True(Engine.ClickButton("NEXT"));
        // The shown motion stays up past its 1 s clip instead of closing.
        Engine.Frames(90);                                                    // plays on in a loop
        Assert.Contains("Hug", Engine.ScreenText());
        Assert.NotNull(GameObject.Find("FinisherView_hug"));
        // Moving on destroys the host of the previous motion.
        Assert.True(GameObject.Find("FinisherView_smile") == null);

        Assert.True(Engine.ClickButton("CLOSE"));
        Engine.Frame();
        screen = Engine.ScreenText();
        Assert.Contains("[RECORDS]", screen);                                 // back on the hub, the records open again
        Assert.Contains("[VIEW]", screen);
        // Closing the viewer also removes the host of the motion that was showing.
        Assert.True(GameObject.Find("FinisherView_hug") == null);
    }

    [Fact]
    public void TheStudioPlaysTheSelectedFinisherOnSpace()
    {
        Engine.Boot();
        TestKit.BehindTheTrial();
        UnitData ar = WithModel(BattleScene.MakeUnit("ar"));
        FinisherCatalog catalog = Catalog(Motion("ar_down", ar, 1.5f));
        Engine.AddScene("FinisherStudio", () =>
        {
            var root = new GameObject("Studio");
            root.SetActive(false);
            // testAlly gives the studio's director an ally to play on without a battle.
            var director = root.AddComponent<FinisherDirector>().Set("catalog", catalog).Set("testAlly", ar);
            root.AddComponent<FinisherStudioPanel>().Set("catalog", catalog).Set("director", director);
            root.SetActive(true);
        });
        SceneManager.LoadScene("FinisherStudio");
        Engine.Frame();

        // Space plays the finisher selected in the panel; with a single definition that is
        // ar_down.
        Engine.TapKey(Key.Space);
        Engine.Frame();
        // Studio hosts are named FinisherTest_ and the id, unlike the Finisher_ hosts of a battle.
        GameObject host = GameObject.Find("FinisherTest_ar_down");
        Assert.NotNull(host);
        Engine.Frames(60);
        // After 60 frames, 1 s, the sad face that starts at 0.5 s is fully on.
        Assert.Equal(1f, host.GetComponentInChildren<Vrm10Instance>().Runtime.Expression.GetWeight(SadFace));
        // The host is destroyed once the 1.5 s clip ends, within the next 60 frames.
        Assert.True(Engine.FramesUntil(() => host == null, 60));              // done after its 1.5 s
    }
}
