/*
 * Plays an ending story event as a cinematic, or tells the caller to fall back to the novel
 * screen. TryPlay checks the event with FindPlayable, stores the callbacks and starts LoadAndPlay.
 * LoadAndPlay loads the set scene additively, and Begin makes it active, disables home lights and
 * volumes, spawns the rig under the scene's anchor, renders it into a texture and overrides the
 * BGM. Update drives the manual timeline with unscaled time and handles Esc skipping, the end fade
 * and a timeout. Complete or Fail both undo everything through Cleanup, then call either the
 * finished or the fallback callback, never both.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// エンドの会話を、映像として流す働き手
/// ・選択肢のある会話は、映像にしない
/// ・登録になければ、ふだんどおり会話の画面で流す(失敗した時も)
/// ・見たかどうかは、ノベル画面と同じように残す
/// </summary>
public class EndingCinematicDirector : MonoBehaviour
{
    private const string LogPrefix = "[エンドの映像]";
    /// <summary>
    /// After mouse movement, a click or any key, the hint stays at full opacity and fades only over
    /// its last 0.5 seconds.
    /// </summary>
    private const float HintShowTime = 2.5f;

    private StoryCatalog storyCatalog;
    private EndingCinematicCatalog catalog;
    private EndingCinematicView view;
    /// <summary>
    /// ・待機、読み込み、再生、飛ばしての消し
    /// </summary>
    private Phase phase = Phase.Idle;

    private StoryEventData playing;
    private EndingCinematicDefinition definition;

    /// <summary>
    /// 会話の持ち主の手
    /// この回だけの会話の持ち主。入れる子が決まっている時に付ける
    /// </summary>
    private UnitData ownerOverride;

    /// <summary>
    /// ・記録の画面で見返す時は、見たかどうかを残さない
    /// </summary>
    private bool applyResults;

    /// <summary>
    /// Complete calls only this one and Fail calls only fallback. Cleanup clears both so a stale
    /// callback never fires for the next playback.
    /// </summary>
    private Action finished;
    private Action fallback;

    private Scene setScene;
    private Scene previousActive;
    /// <summary>
    /// Records whether SetActiveScene succeeded, so Cleanup restores the previous active scene only
    /// when it was actually changed.
    /// </summary>
    private bool activeSwitched;
    private EndingCinematicRig rig;
    private RenderTexture texture;

    private readonly StoryRenderSaver renderSaver = new StoryRenderSaver();

    /// <summary>
    /// ・景色の合間に、ホームの灯りと後処理の大元の数値を消しておいた部品(終わったら戻す)
    /// </summary>
    private readonly System.Collections.Generic.List<Behaviour> disabledBehaviours = new System.Collections.Generic.List<Behaviour>();

    /// <summary>
    /// Set whenever an override request is raised, so Cleanup sends one clear request and only when
    /// one is needed.
    /// </summary>
    private bool bgmOverridden;
    /// <summary>
    /// 映像の時間が Definition の無音にする時間を超えたら、曲を消して無音で終える
    /// </summary>
    private bool bgmSilenced;
    /// <summary>
    /// Counts unscaled seconds spent in the Playing phase only, so loading time counts toward
    /// neither the skip guard nor the timeout.
    /// </summary>
    private float elapsed;
    private float fadeOutTimer;
    private float hintTimer;

    public bool IsPlaying => phase != Phase.Idle;

    /// <summary>
    /// The view is not made here. It is created on the first successful TryPlay and parented under
    /// this object.
    /// </summary>
    public static EndingCinematicDirector Create(StoryCatalog storyCatalog)
    {
        var director = new GameObject("EndingCinematicDirector").AddComponent<EndingCinematicDirector>();
        director.storyCatalog = storyCatalog;
        director.catalog = EndingCinematicCatalog.Get();
        return director;
    }

    /// <summary>
    /// この会話を映像で流せるか(受け皿が決まっているか)
    /// 記録の画面の「見返す」も、これで分ける
    /// </summary>
    public EndingCinematicDefinition FindPlayable(StoryEventData data)
    {
        // Each null return makes callers use the novel screen. The development toggle forces that
        // for every event.
        if (catalog == null || data == null || DevEndingCinematic.UseNovelInstead)
        {
            return null;
        }
        var definition = catalog.Find(data);
        if (definition == null)
        {
            return null;
        }
        if (data.Choices.Count > 0)
        {
            // 選択肢のある会話は映像では扱わない(仕様:エンドの会話に選択肢は置けません)
            Debug.LogWarning($"{LogPrefix} {data.Id} には選択肢があるので、映像ではなく会話で流します。", this);
            return null;
        }
        // All three are needed: the rig, its PlayableDirector, and a timeline asset on it.
        if (definition.RigPrefab == null || definition.RigPrefab.Director == null || definition.RigPrefab.Director.playableAsset == null)
        {
            Debug.LogWarning($"{LogPrefix} {definition.name}:リグか Timeline がありません。会話で流します。Tools → Defense → 開発用:エンドの映像 → 映像の設定を確かめる で調べられます。", this);
            return null;
        }
        // The name must be non-empty and present in the build, or the additive load in LoadAndPlay
        // could not succeed.
        if (string.IsNullOrEmpty(definition.SetSceneName) || !Application.CanStreamedLevelBeLoaded(definition.SetSceneName))
        {
            Debug.LogWarning($"{LogPrefix} {definition.name}:景色のシーン「{definition.SetSceneName}」を読み込めません(Build Settings を確認)。会話で流します。", this);
            return null;
        }
        return definition;
    }

    /// <summary>
    /// Plays with no per-call owner, so the rig gets only the definition's fallback owner.
    /// </summary>
    public bool TryPlay(StoryEventData data, bool applyResults, Action onFinished, Action onFallback)
    {
        return TryPlay(data, null, applyResults, onFinished, onFallback);
    }

    /// <summary>
    /// この会話を、映像で始める
    /// ・流せない時や、いま映像を流している時は false を返す
    /// </summary>
    public bool TryPlay(StoryEventData data, UnitData actorOwner, bool applyResults, Action onFinished, Action onFallback)
    {
        if (IsPlaying)
        {
            return false;
        }
        var definition = FindPlayable(data);
        if (definition == null)
        {
            return false;
        }

        // State for this playback. It must be set before the coroutine starts, because Begin and
        // Update read it.
        playing = data;
        this.definition = definition;
        ownerOverride = actorOwner;
        this.applyResults = applyResults;
        finished = onFinished;
        fallback = onFallback;
        elapsed = 0f;
        fadeOutTimer = 0f;
        hintTimer = 0f;
        phase = Phase.Loading;

        if (view == null)
        {
            view = EndingCinematicView.Create(storyCatalog);
            view.transform.SetParent(transform, false);
        }
        view.Open();
        view.SetHintText("Esc  " + Loc.Get("story.skip"));

        renderSaver.Begin(0);
        // Matched by a false raised in Complete, Fail or OnDestroy, whichever ends this playback.
        GameEvents.RaiseStoryPlayingChanged(true);
        Debug.Log($"{LogPrefix} {data.Id}({definition.Ending})を映像で流します(記録 {(applyResults ? "する" : "しない")}" + (actorOwner != null ? $"・役 {actorOwner.Id}" : string.Empty) + ")。", this);
        // A true result only means loading has started. A later failure reports through
        // onFallback, not through this return value.
        StartCoroutine(LoadAndPlay());
        return true;
    }

    private IEnumerator LoadAndPlay()
    {
        var sceneName = definition.SetSceneName;
        // 景色のシーンは Build Settings に入れてあるので、足すように重ねて読む(ホームのシーンはそのまま残す)
        var load = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        if (load == null)
        {
            Fail($"景色のシーン「{sceneName}」を読み込めませんでした。");
            yield break;
        }
        var started = Time.realtimeSinceStartup;
        // Waits one frame at a time. The phase stays Loading, which Update ignores.
        while (!load.isDone)
        {
            yield return null;
        }
        setScene = SceneManager.GetSceneByName(sceneName);
        Debug.Log($"{LogPrefix} 景色のシーン「{sceneName}」を読み込みました({Time.realtimeSinceStartup - started:F1}秒)。", this);
        // Exceptions in Begin go to Fail, so a broken rig or scene falls back to the novel screen
        // instead of staying in Loading.
        try
        {
            Begin();
        }
        catch (Exception e)
        {
            Debug.LogException(e, this);
            Fail("映像の準備で問題が起きました。");
        }
    }

    private void Begin()
    {
        if (!setScene.IsValid() || !setScene.isLoaded)
        {
            Fail("景色のシーンが見つかりません。");
            return;
        }
        var anchor = FindAnchor(setScene);
        if (anchor == null)
        {
            Fail("景色のシーンに目印(EndingSetAnchor)がありません。");
            return;
        }

        // 景色のシーンを主役にして、リグはそこへ入れる
        previousActive = SceneManager.GetActiveScene();
        activeSwitched = SceneManager.SetActiveScene(setScene);
        IsolateFromHome();
        // Parented to the anchor with a zeroed local pose, so the rig takes the anchor's position
        // and rotation.
        rig = Instantiate(definition.RigPrefab, anchor.transform, false);
        rig.transform.localPosition = Vector3.zero;
        rig.transform.localRotation = Quaternion.identity;
        // An empty key gives an empty title rather than a lookup.
        rig.SetTitle(string.IsNullOrEmpty(definition.TitleKey) ? string.Empty : Loc.Get(definition.TitleKey));
        texture = CreateTexture(rig.ShotCamera);
        // The texture is created before Prepare because the rig receives it, and the view shows
        // the same texture next.
        rig.Prepare(playing, storyCatalog, view, texture, setScene, ownerOverride, definition.FallbackOwner);
        view.SetTexture(texture);
        view.SetLetterbox(rig.DefaultLetterbox);
        if (definition.BgmClip != null || definition.BgmVolumeScale < 1f)
        {
            GameEvents.RaiseBgmOverrideRequested(definition.BgmClip, definition.BgmPitch, definition.BgmVolumeScale);
            bgmOverridden = true;
        }
        // Cleared for each playback, so the silence step in UpdatePlaying can fire again.
        bgmSilenced = false;

        rig.Play();
        phase = Phase.Playing;
        Debug.Log($"{LogPrefix} 再生を始めました(長さ {rig.Duration:F1}秒)。", this);
    }

    private void Update()
    {
        switch (phase)
        {
            case Phase.Playing:
                UpdatePlaying();
                break;
            case Phase.FadingOut:
                fadeOutTimer += Time.unscaledDeltaTime;
                // The fade is the fraction of SkipFadeTime passed. With 0.5 seconds, 0.25 seconds
                // in gives 0.5, and Complete runs once the timer reaches 0.5.
                view.SetSkipFade(fadeOutTimer / definition.SkipFadeTime);
                view.SetHint(0f);
                if (fadeOutTimer >= definition.SkipFadeTime)
                {
                    Complete();
                }
                break;
        }
    }

    /// <summary>
    /// Order matters: a skip is checked before completion, so an Esc on the last frame still fades
    /// out instead of ending at once.
    /// </summary>
    private void UpdatePlaying()
    {
        elapsed += Time.unscaledDeltaTime;
        UpdateHint();

        if (definition.Skippable && elapsed > definition.SkipGuard && WasSkipPressed())
        {
            Debug.Log($"{LogPrefix} Esc で飛ばしました({elapsed:F1}秒)。", this);
            phase = Phase.FadingOut;
            fadeOutTimer = 0f;
            return;
        }

        // A finished or missing rig ends the playback before the graph is evaluated again.
        if (rig == null || rig.IsFinished)
        {
            Complete();
            return;
        }
        // リグの PlayableDirector は手動(Manual)なので、ここで実際の時間だけ進めて評価する
        if (rig.Director != null && rig.Director.playableGraph.IsValid())
        {
            // Using unscaled delta keeps the timeline at real speed even when the game's time
            // scale is changed or zero.
            rig.Director.playableGraph.Evaluate(Time.unscaledDeltaTime);
        }
        // 終わりが近づいたら、曲を消していく(最後を無音で終える映像のため。映像の時間で決める)
        if (!bgmSilenced && definition.BgmSilenceTime > 0f && rig.Director != null && rig.Director.time >= definition.BgmSilenceTime)
        {
            GameEvents.RaiseBgmOverrideRequested(definition.BgmClip, definition.BgmPitch, 0f);
            bgmOverridden = true;
            bgmSilenced = true;
        }
        // 終わりに近づいたら、黒くして切り替えの継ぎ目を目立たなくする
        if (rig.Director != null && rig.Director.time >= rig.Duration - 0.15)
        {
            view.SetSkipFade(1f);
        }
        // Timeline が終わらない時は、止まったままにしない
        if (elapsed > rig.Duration + definition.TimeoutMargin)
        {
            Debug.LogWarning($"{LogPrefix} Timeline が終わらないので({elapsed:F1}秒)、ここで終えます。", this);
            Complete();
        }
    }

    private void UpdateHint()
    {
        if (!definition.Skippable)
        {
            return;
        }
        var mouse = Mouse.current;
        var keyboard = Keyboard.current;
        // Only a mouse delta longer than 1 counts as movement, so tiny jitter does not show the
        // hint.
        var moved = mouse != null && mouse.delta.ReadValue().sqrMagnitude > 1f;
        var pressed = mouse != null && mouse.leftButton.wasPressedThisFrame;
        var anyKey = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        if (moved || pressed || anyKey)
        {
            hintTimer = HintShowTime;
        }
        hintTimer = Mathf.Max(0f, hintTimer - Time.unscaledDeltaTime);
        // Right after input the timer is 2.5, which clamps to 1. After 2.25 seconds it is 0.25, so
        // the hint shows at 0.5, and at 0 it is hidden.
        view.SetHint(Mathf.Clamp01(hintTimer / 0.5f)); // はじめは出さない
    }

    private static bool WasSkipPressed()
    {
        var keyboard = Keyboard.current;
        return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
    }

    /// <summary>
    /// Safe to call more than once. The second call returns at once because phase is already Idle.
    /// </summary>
    private void Complete()
    {
        if (phase == Phase.Idle)
        {
            return;
        }
        phase = Phase.Idle;
        // Data and callback are copied before Cleanup clears the fields, and the callback runs
        // last, after the seen mark and events.
        var data = playing;
        var onFinished = finished;
        Cleanup();
        if (applyResults && data != null)
        {
            StoryProgress.MarkEventSeen(data.Id);
        }
        Debug.Log($"{LogPrefix} {data?.Id} の映像が終わりました。", this);
        GameEvents.RaiseStoryPlayingChanged(false);
        if (data != null)
        {
            GameEvents.RaiseStoryEventFinished(data);
        }
        onFinished?.Invoke();
    }

    /// <summary>
    /// Unlike Complete, this marks nothing as seen and raises no finished event.
    /// </summary>
    private void Fail(string reason)
    {
        if (phase == Phase.Idle)
        {
            return;
        }
        Debug.LogWarning($"{LogPrefix} {reason} 会話(ノベル画面)で流します。", this);
        phase = Phase.Idle;
        var onFallback = fallback;
        Cleanup();
        GameEvents.RaiseStoryPlayingChanged(false);
        // Idle は戻してから、会話側で最初からやり直す(「見た」には残さない)
        onFallback?.Invoke();
    }

    private void Cleanup()
    {
        // Stops LoadAndPlay if it is still waiting on the scene load, so Begin cannot run after
        // cleanup.
        StopAllCoroutines();
        if (rig != null)
        {
            rig.StopAndClear();
            Destroy(rig.gameObject);
            rig = null;
        }
        RestoreHome();
        if (activeSwitched && previousActive.IsValid() && previousActive.isLoaded)
        {
            SceneManager.SetActiveScene(previousActive);
        }
        activeSwitched = false;
        if (setScene.IsValid() && setScene.isLoaded)
        {
            SceneManager.UnloadSceneAsync(setScene);
        }
        // Reset so the next playback does not see the old scene as valid.
        setScene = default;
        if (texture != null)
        {
            texture.Release();
            Destroy(texture);
            texture = null;
        }
        if (bgmOverridden)
        {
            GameEvents.RaiseBgmOverrideCleared();
            bgmOverridden = false;
        }
        renderSaver.End();
        if (view != null)
        {
            view.Close();
        }
        playing = null;
        definition = null;
        ownerOverride = null;
        finished = null;
        fallback = null;
    }

    /// <summary>
    /// Restores the home scene and the playing flag, but calls neither callback.
    /// </summary>
    private void OnDestroy()
    {
        // 映像を流している間に消えた時も、後処理を片づける
        if (phase != Phase.Idle)
        {
            phase = Phase.Idle;
            Cleanup();
            GameEvents.RaiseStoryPlayingChanged(false);
        }
    }

    /// <summary>
    /// ・景色のシーンの灯りと後処理を使うので、ホームのぶん(灯り・後処理の大元)を止めておく
    /// </summary>
    private void IsolateFromHome()
    {
        // Only components that were enabled and outside the set scene are recorded, so RestoreHome
        // re-enables just those.
        disabledBehaviours.Clear();
        foreach (var light in FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (light.enabled && light.gameObject.scene != setScene)
            {
                light.enabled = false;
                disabledBehaviours.Add(light);
            }
        }
        foreach (var volume in FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (volume.enabled && volume.gameObject.scene != setScene)
            {
                volume.enabled = false;
                disabledBehaviours.Add(volume);
            }
        }
    }

    private void RestoreHome()
    {
        foreach (var behaviour in disabledBehaviours)
        {
            // Skips components destroyed while the cinematic played.
            if (behaviour != null)
            {
                behaviour.enabled = true;
            }
        }
        disabledBehaviours.Clear();
    }

    /// <summary>
    /// Searches inactive objects too, and returns the first anchor found in root order.
    /// </summary>
    private static EndingSetAnchor FindAnchor(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            var found = root.GetComponentInChildren<EndingSetAnchor>(true);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static RenderTexture CreateTexture(Camera camera)
    {
        var quality = BackdropRenderQuality.Current();
        // Each side is at least 64 pixels, even when the quality scale shrinks the screen size
        // below that.
        var width = Mathf.Max(64, BackdropRenderQuality.ScaledSize(Screen.width, quality));
        var height = Mathf.Max(64, BackdropRenderQuality.ScaledSize(Screen.height, quality));
        // The render texture has a 24-bit depth buffer.
        var texture = new RenderTexture(width, height, 24) { name = "EndingCinematicTexture" };
        texture.Create();
        if (camera != null)
        {
            BackdropRenderQuality.ApplyToCamera(camera, quality);
            StageCameraPost.Apply(camera, true);
        }
        return texture;
    }

    private enum Phase
    {
        Idle,
        Loading,
        Playing,
        FadingOut,
    }
}
