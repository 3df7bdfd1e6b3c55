/// <summary>エンディングの扱い</summary>
public static class StoryEndingRules
{
    /// <summary>クリアしたことにしない、悪いエンド(陥落・寝返り・さらわれる)</summary>
    public static bool IsBadEnding(StoryEnding ending)
    {
        // Fall, Defection, and whatever IsNeglectEnding accepts count as bad; every other ending
        // does not.
        return ending == StoryEnding.Fall
            || ending == StoryEnding.Defection
            || IsNeglectEnding(ending);
    }

    /// <summary>ルートを切ってしまう、悪いエンド(さらわれる)</summary>
    public static bool IsNeglectEnding(StoryEnding ending)
    {
        // Only Abduction qualifies.
        return ending == StoryEnding.Abduction;
    }
}
