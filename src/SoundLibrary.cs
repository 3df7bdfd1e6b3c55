/*
 * Maps each sound id to its entry through a dictionary that is built on the first TryGet and
 * thrown away when the entries change or are edited in the inspector. It also holds the shared
 * shot-sound settings. Each entry keeps its clips, volume, minimum interval and pitch, and
 * PickClip returns a random clip from the entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// 場面ごとの効果音の割当。ファイル名にひもづかせず、ここで「この場面はどれを鳴らす」を明示する。
///
/// <para>割当は ScriptableObject に入れ、インスペクタで編集する。</para>
/// </summary>
[CreateAssetMenu(fileName = "SoundLibrary", menuName = "TowerDefense/Sound Library")]
public class SoundLibrary : ScriptableObject
{
    [Header("場面ごとの SE")]
    [SerializeField] private List<SoundEntry> entries = new List<SoundEntry>();

    [Header("射撃音(音源は UnitData の Attack Sound)")]
    [Tooltip("射撃音の音量(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float shotVolume = 0.35f;

    [Tooltip("同じ射撃音を、続けて鳴らさない最短の間隔(秒)")]
    [SerializeField, Min(0f)] private float shotMinInterval = 0.12f;

    [Tooltip("同じ射撃音を、同時に鳴らせる数の上限。多いほどにぎやかだが、うるさく重くなる")]
    [SerializeField, Min(1)] private int shotMaxInstances = 4;

    [Tooltip("【11-0s】射撃音は3D。撃った場所からこの距離(m)までは、一番大きく聞こえる")]
    [SerializeField, Min(0f)] private float shotMinDistance = 10f;

    [Tooltip("【11-0s】撃った場所からこの距離(m)で、聞こえなくなる(その間は、距離に合わせてだんだん小さくなる)")]
    [SerializeField, Min(0.1f)] private float shotMaxDistance = 40f;

    public float ShotVolume => shotVolume;
    public float ShotMinInterval => shotMinInterval;
    public int ShotMaxInstances => shotMaxInstances;
    public float ShotMinDistance => shotMinDistance;
    public float ShotMaxDistance => shotMaxDistance;

    /// <summary>
    /// Null until the first TryGet; SetEntries and OnValidate reset it so the next lookup is built
    /// again.
    /// </summary>
    private Dictionary<SoundId, SoundEntry> lookup;

    public bool TryGet(SoundId id, out SoundEntry entry)
    {
        if (lookup == null)
        {
            lookup = new Dictionary<SoundId, SoundEntry>();
            foreach (var e in entries)
            {
                // Null entries are skipped. When two entries share an id, the first one in the
                // list is used.
                if (e != null && !lookup.ContainsKey(e.Id))
                    lookup.Add(e.Id, e);
            }
        }
        return lookup.TryGetValue(id, out entry);
    }

    /// <summary>割当をまとめて差し替える。</summary>
    public void SetEntries(List<SoundEntry> newEntries)
    {
        // The list object itself is stored, so a later change to its contents only takes effect
        // when the lookup is rebuilt.
        entries = newEntries;
        lookup = null;
    }

    private void OnValidate()
    {
        lookup = null;
    }
}

[Serializable]
public class SoundEntry
{
    [Tooltip("SE の種類")]
    [SerializeField] private SoundId id;

    [Tooltip("音源。複数入れると、ランダムに1つ選んで鳴らす")]
    [SerializeField] private AudioClip[] clips = new AudioClip[0];

    [Tooltip("音量(0〜1)。オプションの SE 音量とは別の、この音そのものの大きさ")]
    [SerializeField, Range(0f, 1f)] private float volume = 0.8f;

    [Tooltip("同じ種類の音を、続けて鳴らさない最短の間隔(秒)。短い間に何回も来た時に、音が重なってうるさくならないように")]
    [SerializeField, Min(0f)] private float minInterval = 0.1f;

    [Tooltip("【UQ-4】音の高さ。1 がそのまま、小さいほど低く(ゆっくり)なる。同じ音源を別の場面に使い回す時に変える")]
    [SerializeField, Range(0.5f, 2f)] private float pitch = 1f;

    public SoundId Id => id;
    public float Volume => volume;
    public float MinInterval => minInterval;
    public float Pitch => pitch;

    public SoundEntry() { }

    public SoundEntry(SoundId id, AudioClip clip, float volume, float minInterval)
    {
        this.id = id;
        // A null clip gives an empty array, and PickClip then returns null. Pitch keeps its
        // default of 1.
        clips = clip != null ? new[] { clip } : new AudioClip[0];
        this.volume = volume;
        this.minInterval = minInterval;
    }

    /// <summary>鳴らす音源を選ぶ。複数あればランダム(同じ音ばかり続くのを防ぐ)。</summary>
    public AudioClip PickClip()
    {
        if (clips == null || clips.Length == 0) return null;
        // The integer overload of Range excludes its upper bound, so any index from 0 to Length -
        // 1 can be picked.
        return clips[UnityEngine.Random.Range(0, clips.Length)];
    }
}
