/*
 * Carries a requested story event kind and its completion callback; Accept sets IsAccepted to
 * true, and nothing here resets it.
 */
using System;

/// <summary>
/// 演出してほしいという依頼。種類と、演出が終わった時の呼び出しと、受け付けられたかを持つ。
/// </summary>
public class StoryRequest
{
    public StoryEventKind Kind { get; }

    /// <summary>演出が終わったら呼ばれる</summary>
    public Action OnFinished { get; }

    public bool IsAccepted { get; private set; }

    public StoryRequest(StoryEventKind kind, Action onFinished)
    {
        Kind = kind;
        OnFinished = onFinished;
    }

    public void Accept() => IsAccepted = true;
}
