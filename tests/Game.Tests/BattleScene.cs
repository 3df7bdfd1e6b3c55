using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

/// <summary>
/// What the BattleCore scene and its map hold in the editor, built in code: the battle's systems
/// (bootstrap, waves, defection, economy, score, commander, speed, clear, result panel, card bar and
/// placement, ability bar and input) and a tiny map: one line with one base of three slots (or more
/// lines, one base each, 15 m apart), and an HQ behind them. Enemies come from +Z down one lane at
/// X 0; the camera looks down on the front base from behind.
/// </summary>
public sealed class BattleScene
{
    public const string Name = "BattleCore";

    public static readonly Vector3 SpawnPoint = new Vector3(0f, 0f, 30f);
    public static readonly Vector3 HqPosition = new Vector3(0f, 0f, -30f);
    public const float LineSpacing = 15f;

    public GameBalanceConfig Config;
    public StageData Stage;
    public Camera Camera;
    public DefenseGrid Grid;
    public DefenseLine Line;
    public DefenseBase Base;
    public readonly List<DefenseLine> Lines = new List<DefenseLine>();
    public readonly List<DefenseBase> Bases = new List<DefenseBase>();
    public Headquarters Hq;
    public WaveManager Waves;
    public DefectionSystem Defection;
    public ScoreTracker Score;
    public PlacementController Placement;
    public UnitCardBar CardBar;
    public AbilityController Abilities;
    public AbilityInput AbilityInput;
    public AbilityBar AbilityBar;
    public GameSpeedController Speed;
    public GameObject ResultRoot;

    public EconomyManager Economy => EconomyManager.Instance;

    // ---- data assets ----

    /// <summary>A balance config: its field defaults with a short prepare time, for a quick battle.</summary>
    public static GameBalanceConfig MakeConfig(float prepareDuration = 1f)
    {
        return ScriptableObject.CreateInstance<GameBalanceConfig>().Set("prepareDuration", prepareDuration);
    }

    /// <summary>A unit asset with its prefab (a Unit under an inactive holder, as a prefab outside the scene).</summary>
    public static UnitData MakeUnit(string id, float hp = 100f, float attack = 10f, float range = 8f,
        float moveSpeed = 10f, int cost = 100, int bounty = 10, int score = 10, float attackInterval = 0.5f)
    {
        return MakeUnit<UnitData>(id, hp, attack, range, moveSpeed, cost, bounty, score, attackInterval);
    }

    /// <summary>The same for a kind of unit asset (a BossData: its boss stats are then set apart).</summary>
    public static T MakeUnit<T>(string id, float hp = 100f, float attack = 10f, float range = 8f,
        float moveSpeed = 10f, int cost = 100, int bounty = 10, int score = 10, float attackInterval = 0.5f) where T : UnitData
    {
        var holder = new GameObject("Prefabs_" + id);
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var body = new GameObject(id);
        body.transform.SetParent(holder.transform, false);
        Unit prefab = body.AddComponent<Unit>().Set("logDamage", false);

        UnitStats stats = new UnitStats()
            .Set("maxHp", hp).Set("attack", attack).Set("attackInterval", attackInterval)
            .Set("range", range).Set("moveSpeed", moveSpeed);
        var data = ScriptableObject.CreateInstance<T>();
        data.name = id;
        return data.Set("id", id).Set("nameKey", id).Set("prefab", prefab)
            .Set("allyStats", stats).Set("enemyStats", stats)
            .Set("placementCost", cost).Set("bounty", bounty).Set("scoreValue", score);
    }

    /// <summary>A boss asset (BossData, so the waves and gimmicks that bring one out find its boss stats).</summary>
    public static BossData MakeBoss(string id, float hp = 1000f, float moveSpeed = 0f)
    {
        UnitData unit = MakeUnit(id, hp: hp, attack: 0f, moveSpeed: moveSpeed);
        var boss = ScriptableObject.CreateInstance<BossData>();
        boss.name = id;
        UnitStats stats = (UnitStats)unit.Get("enemyStats");
        return boss.Set("id", id).Set("nameKey", id).Set("prefab", unit.Prefab).Set("enemyStats", stats).Set("bossStats", stats);
    }

    public static EnemyGroup Group(UnitData enemy, int count, float interval = 0.5f)
    {
        return new EnemyGroup(enemy, count, interval);
    }

    /// <summary>A wave whose groups come in order, one after another (its spawn randomness off).</summary>
    public static WaveData MakeWave(int clearReward, params EnemyGroup[] groups)
    {
        return ScriptableObject.CreateInstance<WaveData>().Set("enemyGroups", groups).Set("clearReward", clearReward)
            .Set("spawnRandomness", new SpawnRandomness().Set("enabled", false));
    }

    public static StageData MakeStage(string id, params WaveData[] waves)
    {
        return ScriptableObject.CreateInstance<StageData>().Set("id", id).Set("waves", waves);
    }

    // ---- the scene ----

    /// <summary>
    /// Selects the stage (as stage select does), registers and loads the scene and runs its first
    /// frame: Awake/OnEnable after the fields are wired, then Start (the map is ready, waves begin).
    /// <paramref name="map"/> adds what this stage's map holds besides (its gimmicks), built with the scene.
    /// </summary>
    public static BattleScene Open(StageData stage, GameBalanceConfig config = null,
        UnitData[] placeable = null, AbilityData[] abilities = null, int lines = 1, System.Action map = null)
    {
        var scene = new BattleScene { Stage = stage, Config = config ?? MakeConfig() };
        TestKit.BehindTheTrial();
        StageSelection.Select(stage);
        Engine.AddScene(Name, () =>
        {
            scene.Build(placeable ?? new UnitData[0], abilities ?? new AbilityData[0], lines);
            map?.Invoke();
        });
        SceneManager.LoadScene(Name);
        Engine.Frame();
        return scene;
    }

    /// <summary>A raid on one kind of enemy, with a fixed seed and a short prepare time.</summary>
    public static RunConfig MakeRun(string id, UnitData enemy, int enemyCost = 20)
    {
        var entry = new EnemyPoolData.EnemyEntry().Set("enemy", enemy).Set("cost", enemyCost);
        return ScriptableObject.CreateInstance<RunConfig>().Set("id", id).Set("fixedSeed", 7).Set("prepareDuration", 1f)
            .Set("enemyPool", ScriptableObject.CreateInstance<EnemyPoolData>().Set("enemies", new[] { entry }))
            .Set("baseStage", MakeStage(id + "_stage"));
    }

    /// <summary>Sorties on the raid (as the sortie screen does, through StageLauncher) into this scene and runs its first frame.</summary>
    public static BattleScene OpenRun(RunConfig run, GameBalanceConfig config = null, UnitData[] placeable = null)
    {
        var scene = new BattleScene { Stage = run.BaseStage, Config = config ?? MakeConfig() };
        TestKit.BehindTheTrial(run);
        Engine.AddScene(Name, () => scene.Build(placeable ?? new UnitData[0], new AbilityData[0], 1));
        if (!StageLauncher.LaunchRun(run)) throw new System.InvalidOperationException("the sortie was refused");
        Engine.Frame();
        return scene;
    }

    /// <summary>
    /// The HUD's boss buttons (BossButtonList and its hidden template) and the BossUnlockManager that
    /// knows these bosses, wired to the placement as the scene holds them.
    /// </summary>
    public BossButtonList AddBossBar(params BossData[] bosses)
    {
        var go = new GameObject("BossBar", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(CardBar.transform.parent, false);
        var unlocks = go.AddComponent<BossUnlockManager>().Set("allBosses", bosses);
        Placement.Set("bossUnlockManager", unlocks);
        Button button = Button(go.transform, "BossTemplate");
        var template = button.gameObject.AddComponent<BossButtonItem>()
            .Set("button", button).Set("label", button.GetComponentInChildren<TMP_Text>(true));
        var list = go.AddComponent<BossButtonList>().Set("bossUnlockManager", unlocks)
            .Set("placementController", Placement).Set("buttonTemplate", template);
        go.SetActive(true);
        return list;
    }

    private void Build(UnitData[] placeable, AbilityData[] abilityList, int lineCount)
    {
        new GameObject("EventSystem", typeof(EventSystem));
        var cameraGo = new GameObject("Main Camera", typeof(Camera));
        cameraGo.tag = "MainCamera";
        cameraGo.transform.position = new Vector3(0f, 40f, -40f);
        cameraGo.transform.rotation = Quaternion.LookRotation(Vector3.zero - cameraGo.transform.position);
        Camera = cameraGo.GetComponent<Camera>();

        BuildMap(lineCount);

        new GameObject("GameBootstrap").AddComponent<GameBootstrap>().Set("config", Config);
        var systems = new GameObject("Systems");
        Defection = systems.AddComponent<DefectionSystem>();
        Waves = systems.AddComponent<WaveManager>().Set("defectionSystem", Defection)
            .Set("resultDuration", 0.5f).Set("laneJitterX", 0f);
        systems.AddComponent<EconomyManager>();
        Score = systems.AddComponent<ScoreTracker>();
        systems.AddComponent<CommanderAI>().Set("logOnReevaluate", false);
        systems.AddComponent<StageClearHandler>();

        Transform canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
        BuildSpeed(canvas);
        BuildResult(canvas);
        BuildCards(canvas, placeable);
        BuildAbilities(canvas, abilityList);
    }

    private void BuildMap(int lineCount)
    {
        var map = new GameObject("Map");
        map.SetActive(false);
        Lines.Clear();
        Bases.Clear();

        for (int line = 0; line < lineCount; line++)
        {
            var defenseBase = new GameObject("Base_" + (line + 1)).AddComponent<DefenseBase>();
            defenseBase.transform.SetParent(map.transform, false);
            defenseBase.transform.position = new Vector3(0f, 0f, -LineSpacing * line);
            defenseBase.gameObject.AddComponent<BoxCollider>().size = new Vector3(8f, 2f, 8f);
            var anchors = new Transform[3];
            for (int i = 0; i < anchors.Length; i++)
            {
                anchors[i] = new GameObject("Slot" + (i + 1)).transform;
                anchors[i].SetParent(defenseBase.transform, false);
                anchors[i].localPosition = new Vector3((i - 1) * 2f, 0.707f, 0f);
            }
            defenseBase.Set("slotAnchors", anchors);

            var defenseLine = new GameObject("Line_" + (line + 1)).AddComponent<DefenseLine>().Set("bases", new[] { defenseBase });
            defenseLine.transform.SetParent(map.transform, false);
            Bases.Add(defenseBase);
            Lines.Add(defenseLine);
        }
        Base = Bases[0];
        Line = Lines[0];
        Grid = map.AddComponent<DefenseGrid>().Set("lines", Lines.ToArray());

        Hq = new GameObject("HQ").AddComponent<Headquarters>();
        Hq.transform.SetParent(map.transform, false);
        Hq.transform.position = HqPosition;

        var spawn = new GameObject("EnemySpawn").transform;
        spawn.SetParent(map.transform, false);
        spawn.position = SpawnPoint;

        map.AddComponent<MapContext>().Set("grid", Grid).Set("headquarters", Hq).Set("enemySpawnPoint", spawn);
        map.SetActive(true);
    }

    private void BuildSpeed(Transform canvas)
    {
        var go = new GameObject("GameSpeed", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(canvas, false);
        Button speed = Button(go.transform, "x1");
        Button pause = Button(go.transform, "PAUSE");
        var overlay = new GameObject("PausedOverlay", typeof(RectTransform));
        overlay.transform.SetParent(go.transform, false);
        Text(overlay.transform, "Label", "PAUSED");
        Speed = go.AddComponent<GameSpeedController>()
            .Set("speedButton", speed)
            .Set("speedLabel", speed.GetComponentInChildren<TMP_Text>(true))
            .Set("pauseButton", pause)
            .Set("pauseOverlay", overlay);
        go.SetActive(true);
    }

    private void BuildResult(Transform canvas)
    {
        var go = new GameObject("GameResult", typeof(RectTransform));
        go.transform.SetParent(canvas, false);
        ResultRoot = new GameObject("ResultPanel", typeof(RectTransform));
        ResultRoot.transform.SetParent(go.transform, false);
        go.AddComponent<GameResultDisplay>()
            .Set("resultRoot", ResultRoot)
            .Set("resultText", Text(ResultRoot.transform, "ResultText", ""))
            .Set("scoreText", Text(ResultRoot.transform, "ScoreText", ""))
            .Set("retryButton", Button(ResultRoot.transform, "RETRY"))
            .Set("victoryShowDelay", 0.5f);
    }

    private void BuildCards(Transform canvas, UnitData[] placeable)
    {
        var go = new GameObject("CardBar", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(canvas, false);
        TMP_Text message = Text(go.transform, "PlacementMessage", "");
        message.gameObject.SetActive(false);
        Placement = go.AddComponent<PlacementController>().Set("placeableUnits", placeable).Set("messageText", message);

        Button cardButton = Button(go.transform, "CardTemplate");
        var template = cardButton.gameObject.AddComponent<UnitCardView>()
            .Set("button", cardButton)
            .Set("nameText", cardButton.GetComponentInChildren<TMP_Text>(true))
            .Set("costText", Text(cardButton.transform, "Cost", ""))
            .Set("countText", Text(cardButton.transform, "Count", ""));
        Button removeButton = Button(go.transform, "RemoveCard");
        var removeCard = removeButton.gameObject.AddComponent<UnitCardView>()
            .Set("button", removeButton)
            .Set("nameText", removeButton.GetComponentInChildren<TMP_Text>(true));
        CardBar = go.AddComponent<UnitCardBar>()
            .Set("placementController", Placement)
            .Set("cardTemplate", template)
            .Set("removeCard", removeCard);
        go.SetActive(true);
    }

    private void BuildAbilities(Transform canvas, AbilityData[] abilityList)
    {
        var go = new GameObject("Abilities", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(canvas, false);
        Abilities = go.AddComponent<AbilityController>().Set("abilities", new List<AbilityData>(abilityList));
        AbilityInput = go.AddComponent<AbilityInput>().Set("controller", Abilities);

        Button button = Button(go.transform, "AbilityTemplate");
        var template = button.gameObject.AddComponent<AbilityButtonView>()
            .Set("button", button)
            .Set("nameText", button.GetComponentInChildren<TMP_Text>(true))
            .Set("keyText", Text(button.transform, "Key", ""))
            .Set("costText", Text(button.transform, "Cost", ""))
            .Set("cooldownText", Text(button.transform, "Cooldown", ""));
        AbilityBar = go.AddComponent<AbilityBar>()
            .Set("controller", Abilities)
            .Set("input", AbilityInput)
            .Set("buttonTemplate", template);
        go.SetActive(true);
    }

    private static Button Button(Transform parent, string label)
    {
        var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        Text(go.transform, "Label", label);
        return go.GetComponent<Button>();
    }

    private static TMP_Text Text(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    /// <summary>
    /// A thing on the map the player can click (a box collider of that size at the point), left
    /// inactive so the test can add and wire its component before Awake, as the scene would hold it.
    /// </summary>
    public static GameObject Prop(string name, Vector3 position, float size = 2f)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        return go;
    }

    // ---- the player's hand ----

    /// <summary>Moves the mouse onto the world point (as the camera shows it) and clicks the left button for one frame.</summary>
    public void ClickWorld(Vector3 point, int button = 0)
    {
        Vector3 screen = Camera.WorldToScreenPoint(point);
        Engine.SetPointer(new Vector2(screen.x, screen.y));
        Engine.PressMouse(button);
        Engine.Frame();
        Engine.ReleaseMouse(button);
        Engine.Frame();
    }

    /// <summary>The card bar's card of the unit, or null.</summary>
    public GameObject Card(UnitData unit)
    {
        Transform card = CardBar.transform.Find("Card_" + unit.Id);
        return card != null ? card.gameObject : null;
    }

    /// <summary>Clicks the unit's card, takes the pointer off the bar and clicks the slot of the base (the front one by default).</summary>
    public void PlaceByCard(UnitData unit, int slot, DefenseBase onBase = null)
    {
        GameObject card = Card(unit);
        Engine.Click(card);
        Engine.PointerExit(card);
        ClickWorld((onBase ?? Base).SlotAnchors[slot].position);
    }

    /// <summary>Texts of the battle screens' keys used here, for the selected language.</summary>
    public static void AddUiStrings()
    {
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
        Engine.AddStrings("UI", code, new Dictionary<string, string>
        {
            ["hud.speed"] = "x{0}",
            ["result.stage_clear"] = "STAGE CLEAR",
            ["result.defeat"] = "DEFEAT",
            ["result.kill_score"] = "Kills {0}",
            ["result.line_bonus"] = "Line bonus {0} ({1} lines)",
            ["result.line_bonus_none"] = "No line bonus",
            ["result.total_score"] = "Score {0}",
            ["result.points"] = "Points +{0}",
            ["result.points_defeat"] = "Points kept +{0}",
            ["result.total_points"] = "Total points {0}",
            ["result.replay_note"] = "Replay: {0}% of the points",
            ["card.count"] = "{0}/{1}",
            ["card.remove"] = "REMOVE",
            ["msg.not_enough"] = "Not enough funds: {0} needed, {1} held",
            ["ability.name_level"] = "{0} Lv{1}",
        });
    }

    public WavePhase Phase => GameEvents.CurrentPhase;

    public int Funds => Economy != null ? Economy.Funds : -1;
}
