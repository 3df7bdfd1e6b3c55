/*
 * Subscribes to Application.quitting and auto-saves on quit only while a HomeNavigator exists in
 * the scene, active or not.
 */
using UnityEngine;

/// <summary>
/// ゲームを閉じるとき(ウィンドウの×ボタンやアプリの終了)に、ホームなら現在の内容を書き込む
/// </summary>
public static class AutoSaveOnQuit
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
        // 二重に付かないよう、外してから付ける
        Application.quitting -= HandleQuitting;
        Application.quitting += HandleQuitting;
    }

    private static void HandleQuitting()
    {
        if (Object.FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include) == null) return;
        SaveManager.AutoSave("ホームでゲームを閉じた");
    }
}
