/*
 * An asset holding the ordered list of normal runs and, kept apart from them, an optional tutorial
 * run, both exposed read-only.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RunCatalog", menuName = "Defense/Run Catalog")]
public class RunCatalog : ScriptableObject
{
    [Tooltip("出撃できるレイド。上から順に並ぶ")]
    [SerializeField] private RunConfig[] runs = new RunConfig[0];

    [Tooltip("【TU-1】初回チュートリアルの訓練レイド(Assets/Data/Runs/Run_Tutorial)。一覧の一番上に別の行で出す。ふつうのレイド(Runs)とは分けておく(記録や難易度の切り替えを混ぜないため)。空なら訓練は出ない")]
    [SerializeField] private RunConfig tutorialRun;

    public IReadOnlyList<RunConfig> Runs => runs;
    public RunConfig TutorialRun => tutorialRun;
}
