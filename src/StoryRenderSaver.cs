/*
 * Pairs a story frame-rate cap with blanking the main camera; the active flag turns repeated Begin
 * or End calls into no-ops.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class StoryRenderSaver
{
    bool active;

    public void Begin(int frameRateLimit)
    {
        // 2つの場所から呼ばれても一度しか働かない
        if (active) return;
        active = true;
        FrameRateLimiter.SetStoryLimit(frameRateLimit);
        MainCameraBlanker.Acquire();
    }

    public void End()
    {
        if (!active) return;
        active = false;
        FrameRateLimiter.ClearStoryLimit();
        MainCameraBlanker.Release();
    }
}
