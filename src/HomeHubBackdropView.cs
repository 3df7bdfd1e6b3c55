/*
 * Shows the home hub stage's render texture in a full-screen RawImage, and pauses the stage while
 * a lab screen or a story covers it. Awake attaches the chatter director, creates the request
 * director and live event gate for the same stage, and hands upgrade data to MetaUpgradeService.
 * OnEnable subscribes to game events, opens the stage and seeds the pause state. OnDisable undoes
 * the subscriptions, unpauses and closes the stage. Pausing is the OR of two flags, each set by
 * its own event, so one cover ending never clears the other's pause.
 */
using UnityEngine;
using UnityEngine.UI;

public class HomeHubBackdropView : MonoBehaviour
{
    [Tooltip("司令部の撮影台(シーンの一番上の HomeHubStage)")]
    [SerializeField] private HomeHubStage stage;
    [Tooltip("撮影台の絵を貼る、画面いっぱいの RawImage")]
    [SerializeField] private RawImage view;
    private bool labCovering;
    private bool storyCovering;

    private void Awake()
    {
        gameObject.AddComponent<HomeChatterDirector>().Setup(stage, view);
        var lifeData = HomeLifeData.Get();
        // Null is passed when there is no life data.
        MetaUpgradeService.ReturnLevelsOverCap(lifeData != null ? lifeData.UpgradeData : null);
        HomeRequestDirector.Create(stage);
        HomeLiveEventGate.Create(stage);
    }

    private void OnEnable()
    {
        GameEvents.OnHomeHubTextureChanged += HandleTextureChanged;
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
        GameEvents.OnStoryPlayingChanged += HandleStoryPlayingChanged;
        if (stage != null)
        {
            stage.Open();
            HandleTextureChanged(stage.Texture);
            // OnEnable はタイトルから入った直後に起きる。その瞬間は最初のキャラが
            // まだ話しておらず EventTrigger が空で、ゲートは追加にしか働かないので、
            // ここで抑えておくとセリフが空の部屋を出してしまう。起動直後は必ず
            // タイトルに止まるから、これは立ち上げ直後に立たない
            storyCovering = GameEvents.IsStoryPlaying;
            ApplyPaused();
        }
        else
        {
            // Without a stage there is no texture, so the view is hidden.
            HandleTextureChanged(null);
        }
    }

    private void HandleTextureChanged(RenderTexture texture)
    {
        if (view != null)
        {
            view.texture = texture;
            // The RawImage is hidden when there is no texture, so it draws nothing.
            view.enabled = texture != null;
        }
    }

    private void HandleScreenChanged(HomeScreenId screen)
    {
        // Only Lab and LabFacility count as covering; switching to any other screen clears the
        // flag.
        labCovering = screen == HomeScreenId.Lab || screen == HomeScreenId.LabFacility;
        ApplyPaused();
    }

    // ストーリーは Immersive でホーム画面そのままの上に流れるので、隠れる
    // 触媒画面と違って止めないと、司令部の会話が裏で始まる
    private void HandleStoryPlayingChanged(bool playing)
    {
        storyCovering = playing;
        ApplyPaused();
    }

    private void ApplyPaused()
    {
        // For example, if a story is still playing when the lab closes, the stage stays paused
        // because storyCovering is still true.
        if (stage != null) stage.SetPaused(labCovering || storyCovering);
    }

    private void OnDisable()
    {
        GameEvents.OnHomeHubTextureChanged -= HandleTextureChanged;
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;
        GameEvents.OnStoryPlayingChanged -= HandleStoryPlayingChanged;
        if (stage != null)
        {
            // The pause is cleared before closing. Note that labCovering keeps its last value
            // until the next screen change.
            stage.SetPaused(false);
            stage.Close();
        }
    }
}
