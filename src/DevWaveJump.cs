/*
 * Passes a wave number from one caller to another through a static field. Request stores the
 * number, and Take returns it once and resets it to 0, which means no request.
 */
using UnityEngine;

/// <summary>
/// 戦闘を特別なウェーブから始める要求の受け渡し。
/// 要求した側が番号を置き、戦闘側が1回だけ取り出す
/// </summary>
public static class DevWaveJump
{
    static int requestedWave;

    // ドメイン再読み込みを切った再生でも前回の値が残らないよう、起動時に戻す
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState()
    {
        requestedWave = 0;
    }

    public static void Request(int waveNumber)
    {
        // A second Request before Take replaces the first.
        requestedWave = waveNumber;
    }

    /// <summary>要求の値を取り出して、要求なし(0)に戻す</summary>
    public static int Take()
    {
        int value = requestedWave;
        requestedWave = 0;
        return value;
    }
}
