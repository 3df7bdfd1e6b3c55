/*
 * Slides the hub's side parts in from the screen edges while fading them in, and replays this each
 * time the component is enabled or the hub screen is announced. Prepare collects the two
 * serialized arrays once into a list of Item records, each holding the part's resting
 * anchoredPosition and a CanvasGroup. Play resets a shared clock, Update advances it in unscaled
 * time, and Apply places every item from that clock. OnDisable snaps every part back to rest so
 * none is left offset or transparent.
 */
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// ハブ画面の左右の部品(タイル・見出し・ステータス)を、画面端から
/// すべりこませて表示するアニメーション。
/// 左右とも、上から順に少しずつ遅れて入る。
/// </summary>
public class HomeHubRevealAnimator : MonoBehaviour
{
    [Header("部品(HomeHubBuilder が入れる)")]
    [Tooltip("左から入る部品(上から順に少しずつ遅らせる)")]
    [SerializeField] private RectTransform[] fromLeft = new RectTransform[0];
    [Tooltip("右から入る部品(上から順に少しずつ遅らせる)")]
    [SerializeField] private RectTransform[] fromRight = new RectTransform[0];

    [Header("動き(仮置き)")]
    [Tooltip("すべりこむ距離(px)")]
    [SerializeField, Min(0f)] private float distance = 48f;

    [Tooltip("1つの部品が入りきるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float duration = 0.35f;

    [Tooltip("部品ごとの出だしのずれ(秒)")]
    [SerializeField, Min(0f)] private float stagger = 0.06f;

    /// <summary>
    /// Built once by Prepare; each Item keeps the resting position captured at that moment.
    /// </summary>
    private readonly List<Item> items = new List<Item>();
    private bool prepared;
    private bool playing;
    private float time;

    private void OnEnable()
    {
        // ハブの画面が変わるたびに通知される。
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
        // Enabling starts the reveal on its own, without waiting for a screen event.
        Play();
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;

        // 無効になる時は、途中の部品が止まったままにならないよう定位置に戻す。
        Finish();
    }

    private void HandleScreenChanged(HomeScreenId screen)
    {
        // The object must be active because Update does not run on an inactive object, so a Play
        // there would leave its parts at their offset, fully transparent start.
        if (screen == HomeScreenId.Hub && gameObject.activeInHierarchy)
        {
            Play();
        }
    }

    private void Prepare()
    {
        // Without this guard a second Play would re-read anchoredPosition, which may still be
        // offset mid-slide, and that offset would become the new resting point.
        if (prepared)
        {
            return;
        }

        prepared = true;
        items.Clear();
        // Direction -1 starts left parts at a negative x offset; +1 starts right parts at a
        // positive one.
        AddItems(fromLeft, -1f);
        AddItems(fromRight, 1f);
    }

    private void AddItems(RectTransform[] rects, float direction)
    {
        for (var i = 0; i < rects.Length; i++)
        {
            var rect = rects[i];
            if (rect == null)
            {
                // Skipped entries still use up their array index in Order, so the following parts
                // keep their delays.
                continue;
            }

            if (!rect.TryGetComponent<CanvasGroup>(out var group))
            {
                // A CanvasGroup lets one alpha value fade the part together with all its children.
                group = rect.gameObject.AddComponent<CanvasGroup>();
            }

            items.Add(new Item
            {
                Rect = rect,
                Group = group,
                Home = rect.anchoredPosition,
                Direction = direction,
                Order = i,
            });
        }
    }

    /// <summary>
    /// すべりこみを最初からやり直す。
    /// </summary>
    public void Play()
    {
        Prepare();
        time = 0f;
        playing = true;
        // Applying at once shows the start pose this frame instead of one frame at the resting
        // pose.
        Apply();
    }

    private void Update()
    {
        if (!playing)
        {
            return;
        }

        // Unscaled time keeps the reveal running even when Time.timeScale is 0.
        time += Time.unscaledDeltaTime;
        Apply();
    }

    private void Apply()
    {
        var finished = true;
        foreach (var item in items)
        {
            if (item.Rect == null)
            {
                continue;
            }

            // Each part starts Order × stagger later: with 0.06 s and 0.35 s, Order 2 begins at
            // 0.12 s and finishes at 0.47 s, and at 0.295 s its progress is 0.5.
            var progress = Mathf.Clamp01((time - item.Order * stagger) / duration);
            // Cubic ease-out: progress 0.5 gives eased 0.875, leaving 48 × 0.125 = 6 px of offset.
            var eased = 1f - Mathf.Pow(1f - progress, 3f);
            item.Rect.anchoredPosition = item.Home
                + new Vector2(item.Direction * distance * (1f - eased), 0f);
            // Opacity follows the linear progress, not the eased curve.
            item.Group.alpha = progress;

            if (progress < 1f)
            {
                finished = false;
            }
        }

        // Playback stops only once every live item has reached 1; an empty list stops on the first
        // Apply.
        if (finished)
        {
            playing = false;
        }
    }

    private void Finish()
    {
        playing = false;
        foreach (var item in items)
        {
            if (item.Rect == null)
            {
                continue;
            }

            item.Rect.anchoredPosition = item.Home;
            item.Group.alpha = 1f;
        }
    }

    /// <summary>
    /// The foreach copies this struct, but Apply and Finish change only the referenced components,
    /// so the copies are enough.
    /// </summary>
    private struct Item
    {
        public RectTransform Rect;
        public CanvasGroup Group;
        public Vector2 Home;
        public float Direction;
        public int Order;
    }
}
