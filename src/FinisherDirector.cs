/*
 * Listens for unit deaths and, when an ally is killed by an enemy, decides whether to show a
 * finisher and starts a FinisherPlayback on a new GameObject. HandleUnitDied calls TryChoose,
 * which filters on the catalog, the settings, the killer's faction and a random roll, then takes
 * either the trial finisher or a catalog pick; StartFinisher then creates and tracks the playback.
 * Running playbacks sit in a list and, for real deaths, in a map to the fallen unit's id; both are
 * trimmed when a playback raises Finished. PlayTest plays a definition on the ground under the
 * screen centre for tuning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// 味方が敵に倒された時に、フィニッシャー演出を選んで再生する。
public class FinisherDirector : MonoBehaviour
{
    [Tooltip("使う演出の一覧(Assets/Data/Finishers/FinisherCatalog)。空なら演出を出さない")]
    [SerializeField] private FinisherCatalog catalog;

    [Header("テスト再生【F-4】")]
    [Tooltip("テスト再生で、演出の敵が「誰でも」の時に使うキャラクター")]
    [SerializeField] private UnitData testEnemy;
    [Tooltip("テスト再生で、演出の味方が「誰でも」の時に使うキャラクター")]
    [SerializeField] private UnitData testAlly;

    [Tooltip("オンにすると、演出を選んだ・出さなかった理由をログに出す(調整用)")]
    [SerializeField] private bool logDecisions = true;
    [Tooltip("テスト再生の場所を、画面の真ん中の地面から探す時の、レイの長さ(m)")]
    [SerializeField, Min(1f)] private float testRayDistance = 500f;

    /// <summary>
    /// Holds playbacks from both real deaths and test plays. An entry can become Unity-null when
    /// its GameObject is destroyed elsewhere, so readers remove those entries first.
    /// </summary>
    private readonly List<FinisherPlayback> active = new List<FinisherPlayback>();
    /// <summary>
    /// Filled only by StartFinisher, so test plays never make IsPlayingFor return true.
    /// </summary>
    private readonly Dictionary<FinisherPlayback, EntityId> fallenByPlayback = new Dictionary<FinisherPlayback, EntityId>();

    /// <summary>
    /// When true, TryChoose allows only the finisher named in the trial settings, and only for the
    /// ally that finisher belongs to.
    /// </summary>
    public bool ViewableOnly { get; set; }

    public bool PlaysFinishers { get; set; } = true;

    public FinisherCatalog Catalog => catalog;

    public bool IsPlaying
    {
        get
        {
            // Drops playbacks that were destroyed without raising Finished, so a stale entry
            // cannot keep this true.
            active.RemoveAll(playback => playback == null);
            return active.Count > 0;
        }
    }

    public bool IsPlayingFor(EntityId fallenId)
    {
        foreach (KeyValuePair<FinisherPlayback, EntityId> pair in fallenByPlayback)
        {
            // The null test uses Unity's overloaded equality, so a destroyed playback still in the
            // map is skipped.
            if (pair.Key != null && pair.Value == fallenId)
                return true;
        }
        return false;
    }

    public void StopAll()
    {
        // Walks a snapshot of the list, then clears both collections directly instead of waiting
        // for each playback's Finished.
        foreach (FinisherPlayback playback in active.ToArray())
        {
            if (playback != null)
                Destroy(playback.gameObject);
        }
        active.Clear();
        fallenByPlayback.Clear();
    }

    private void Awake()
    {
        // With no catalog, this warning is the only notice; TryChoose then returns false for every
        // death without logging.
        if (catalog == null)
        {
            Debug.LogWarning("[フィニッシャー] Catalog が未設定なので、フィニッシャー演出を出しません。", this);
            return;
        }
        catalog.ResetHistory();
    }

    private void OnEnable()
    {
        // The subscription lives only while the component is enabled, so a disabled director
        // ignores deaths.
        GameEvents.OnUnitDied += HandleUnitDied;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
    }

    private void HandleUnitDied(Unit unit)
    {
        // Any exception while choosing or starting is logged and swallowed, so it does not
        // propagate to whatever raised OnUnitDied.
        try
        {
            if (TryChoose(unit, out Unit killer, out FinisherDefinition definition))
                StartFinisher(definition, killer, unit);
        }
        catch (Exception exception)
        {
            Debug.LogWarning(string.Format("[フィニッシャー] 演出の準備中にエラーが出たので、演出を飛ばします:{0}", exception), this);
        }
    }

    private bool TryChoose(Unit fallen, out Unit killer, out FinisherDefinition definition)
    {
        killer = null;
        definition = null;

        // These exits are silent; the checks after this one log their reason.
        if (catalog == null || !catalog.IsEnabled || fallen == null || fallen.Faction != Faction.Ally)
            return false;

        if (!PlaysFinishers)
        {
            Log(fallen.name + ":演出を出さない設定なので、演出を出しません。");
            return false;
        }

        killer = fallen.LastAttacker;
        if (killer == null || killer.Faction != Faction.Enemy)
        {
            Log(fallen.name + " は敵の攻撃で倒れたのではないので、演出を出しません。");
            return false;
        }

        // Random.value lies in [0,1]. With Chance 0.3, a roll of 0.5 skips and 0.2 plays; with
        // Chance 1 every roll passes.
        if (UnityEngine.Random.value > catalog.Chance)
        {
            Log(fallen.name + ":確率で外れたので、演出を出しません。");
            return false;
        }

        // 体験版:決められた子の演出だけを出す。
        if (ViewableOnly)
        {
            TrialSettings settings = TrialMode.Settings;
            FinisherDefinition viewable = settings != null ? settings.ViewableFinisher : null;
            // The trial finisher must exist, report itself playable, and have Ally equal to the
            // fallen unit's data; the killer is not checked on this path.
            if (viewable == null || !viewable.IsPlayable(out _) || viewable.Ally != fallen.Data)
            {
                Log(fallen.name + ":体験版では、この子の演出は出しません。");
                return false;
            }
            definition = viewable;
            return true;
        }

        // Outside trial mode, the catalog chooses using both the killer's data and the fallen
        // unit's data.
        if (!catalog.TryPick(killer.Data, fallen.Data, out definition))
        {
            Log(killer.name + " → " + fallen.name + ":合う演出が一覧に無いので、演出を出しません。");
            return false;
        }
        return true;
    }

    private void StartFinisher(FinisherDefinition definition, Unit killer, Unit fallen)
    {
        active.RemoveAll(playback => playback == null);
        // MaxConcurrent is only logged here; the finisher still starts when the limit is reached.
        if (active.Count >= catalog.MaxConcurrent)
        {
            Log(string.Format("再生中の演出が上限({0})を超えますが、必ず出す方針なので「{1}」も出します。", catalog.MaxConcurrent, definition.Id));
        }

        GameObject host = new GameObject("Finisher_" + definition.Id);
        FinisherPlayback playback = host.AddComponent<FinisherPlayback>();
        // If Begin fails, the empty host is destroyed and nothing is tracked or subscribed.
        if (!playback.Begin(definition, killer, fallen, catalog.SafetyExtraTime))
        {
            Destroy(host);
            return;
        }

        playback.Finished += HandlePlaybackFinished;
        active.Add(playback);
        // Stores the fallen unit's id so IsPlayingFor can answer for it until Finished removes the
        // entry.
        fallenByPlayback[playback] = fallen.GetEntityId();
        Log(string.Format("{0} が {1} を倒した → 演出「{2}」を再生します({3:0.0} 秒)。", killer.name, fallen.name, definition.Id, definition.GetDuration()));
    }

    public bool PlayTest(FinisherDefinition definition)
    {
        if (!Application.isPlaying || definition == null)
            return false;

        // 画面の真ん中の地面を探す。当たらなければ、この場所で出す。
        Camera mainCamera = Camera.main;
        // Defaults used when there is no main camera: this object's position, with world forward
        // as the right direction.
        Vector3 position = transform.position;
        Vector3 right = Vector3.forward;
        if (mainCamera != null)
        {
            Ray ray = mainCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // First tries colliders within testRayDistance; if none are hit, it uses where the ray
            // crosses the y = 0 plane; if that also fails, the default position stays.
            if (Physics.Raycast(ray, out RaycastHit hit, testRayDistance))
            {
                position = hit.point;
            }
            else if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float enter))
            {
                position = ray.GetPoint(enter);
            }
            // The camera's right vector is used even when neither raycast hit.
            right = mainCamera.transform.right;
        }

        GameObject host = new GameObject("FinisherTest_" + definition.Id);
        FinisherPlayback playback = host.AddComponent<FinisherPlayback>();
        // Uses 2 seconds of extra time when no catalog is set, so test plays work without one.
        float extraTime = catalog != null ? catalog.SafetyExtraTime : 2f;
        if (!playback.BeginTest(definition, position, right, testEnemy, testAlly, extraTime, -1, -1))
        {
            Destroy(host);
            return false;
        }

        playback.Finished += HandlePlaybackFinished;
        // Test plays join active, so IsPlaying and StopAll include them, but they stay out of
        // fallenByPlayback.
        active.Add(playback);
        Log(string.Format("演出「{0}」をテスト再生します({1:0.0} 秒)。", definition.Id, definition.GetDuration()));
        return true;
    }

    [ContextMenu("テスト再生(一覧の最初の演出)")]
    private void PlayFirstForTest()
    {
        if (!Application.isPlaying)
        {
            Debug.LogWarning("[フィニッシャー] テスト再生は ▶ の最中だけできます。", this);
            return;
        }
        // Checks for a missing catalog, an empty list, and a null first entry before indexing.
        if (catalog == null || catalog.Definitions.Count == 0 || catalog.Definitions[0] == null)
        {
            Debug.LogWarning("[フィニッシャー] 一覧に演出が無いので、テスト再生できません。", this);
            return;
        }
        PlayTest(catalog.Definitions[0]);
    }

    private void HandlePlaybackFinished(FinisherPlayback playback)
    {
        // Removing a test playback from the map does nothing, because it was never added.
        active.Remove(playback);
        fallenByPlayback.Remove(playback);
        Log("演出「" + playback.DefinitionId + "」が終わりました。");
    }

    private void Log(string message)
    {
        // Only decision logs depend on logDecisions; warnings from Awake, HandleUnitDied and
        // PlayFirstForTest always print.
        if (logDecisions)
            Debug.Log("[フィニッシャー] " + message, this);
    }
}
