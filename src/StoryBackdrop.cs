/*
 * Pairs an id with a room prefab for the novel screen. The id is the value written in the backdrop
 * column of the event table.
 */
using System;
using UnityEngine;

/// <summary>
/// ノベル画面の背景1つ。イベントの表の「背景」の欄に書いた Id で選ぶ。
/// </summary>
[Serializable]
public class StoryBackdrop
{
    [Tooltip("半角の Id(例 cic)。Events.tsv の「背景」の欄に書く")]
    [SerializeField] string id;
    [Tooltip("会話の舞台に置く部屋のプレハブ(StoryBackdropLighting があれば、その環境光にする)")]
    [SerializeField] GameObject prefab;

    public string Id => id;
    public GameObject Prefab => prefab;
}
