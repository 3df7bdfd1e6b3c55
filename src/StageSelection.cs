using UnityEngine;

/// <summary>
/// ステージ選択で選ばれたステージ。
/// ステージ選択からゲームの場面に渡すためだけの、静的な置き場。
///
/// 保存しない(再起動しても戻らない)。ここに置くのは選ばれたステージを指す1本の参照だけ。
///
/// IsTestStage で「テストで選ばれた形か」を区別できる。
/// </summary>
public static class StageSelection
{
    public static StageData Current { get; private set; }

    // true ならテストで選ばれた形
    public static bool IsTestStage { get; private set; }

    // 起動時に選択を空に戻す
    [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        // SubsystemRegistration runs before the first scene loads, so a selection left from an
        // earlier play session does not carry over when domain reload is off.
        Current = null;
        IsTestStage = false;
    }

    // isTestStage のデフォルトは false(通常のステージ選択)。
    // テストが入れる時だけ true を渡す。
    public static void Select(StageData stage, bool isTestStage = false)
    {
        Current = stage;
        IsTestStage = isTestStage;
    }
}
