/*
 * Holds an ordered list of ending cinematic definitions plus the SE mixer group they play through,
 * loaded once from Resources and cached statically. Find scans the list in order and returns the
 * first entry that accepts the event data. Register replaces any entries for the same ending and
 * appends the new one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// エンドの条件(Condition)から流す映像(EndingCinematicDefinition)を引く配列。
/// Resources/EndingCinematicCatalog に置く。
/// </summary>
public class EndingCinematicCatalog : ScriptableObject
{
    public const string ResourcePath = "EndingCinematicCatalog";

    static EndingCinematicCatalog cached;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Clearing at subsystem registration makes the next Get load the asset again instead of
        // keeping a reference from the previous play session.
        cached = null;
    }

    [Tooltip("エンドの映像の定義。上から順に探し、最初に当てはまったものを使う")]
    [SerializeField]
    List<EndingCinematicDefinition> definitions = new List<EndingCinematicDefinition>();

    [Tooltip("声と効果音を出す MainMixer のグループ(SE)。オプションの SE の音量が効くように")]
    [SerializeField]
    AudioMixerGroup seOutput;

    public IReadOnlyList<EndingCinematicDefinition> Definitions { get { return definitions; } }
    public AudioMixerGroup SeOutput { get { return seOutput; } }

    public static EndingCinematicCatalog Get()
    {
        // If the asset is missing, cached stays null, so Get returns null and every call retries
        // the load.
        if (cached == null) cached = Resources.Load<EndingCinematicCatalog>(ResourcePath);
        return cached;
    }

    /// <summary>条件を満たした中で最初に登録されたものを返す。</summary>
    public EndingCinematicDefinition Find(StoryEventData data)
    {
        foreach (var definition in definitions)
        {
            // Null entries are skipped, and list order alone sets priority between overlapping
            // conditions.
            if (definition != null && definition.Matches(data)) return definition;
        }
        return null;
    }

    /// <summary>
    /// 定義を登録する。同じエンドの古い定義は取り除く。
    /// output があれば SE の出力先として使う。
    /// </summary>
    public void Register(EndingCinematicDefinition definition, AudioMixerGroup output)
    {
        // Because removal happens before Add, the new definition always ends up last, so earlier
        // entries that also match win in Find.
        definitions.RemoveAll(d => d == null || d == definition || d.Ending == definition.Ending);
        definitions.Add(definition);
        // A null output keeps the previously assigned SE group.
        if (output != null) seOutput = output;
    }
}
