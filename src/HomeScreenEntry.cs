/*
 * Serializable data for one screen: its id, optional title and subtitle keys for the top band, and
 * the objects shown on it. The properties expose these without setters.
 */
using System;
using UnityEngine;

/// <summary>
/// 行の中の1つ。HomeScreenIndex のために使う。
/// </summary>
[Serializable]
public class HomeScreenEntry
{
    [Tooltip("どの画面の行か")]
    [SerializeField] private HomeScreenId screen;
    [Tooltip("上の帯の見出しのキー(例:home.title)。空なら変えない")]
    [SerializeField] private string titleKey;
    [Tooltip("上の帯の見出しの下の、小さい英語のキー(例:sub.home)。空なら変えない")]
    [SerializeField] private string subKey;
    [Tooltip("この画面で表示する物。ほかの画面にだけ入っている物は、この画面では隠す")]
    [SerializeField] private GameObject[] objects = new GameObject[0];

    public HomeScreenId Screen => screen;
    public string TitleKey => titleKey;
    public string SubKey => subKey;
    public GameObject[] Objects => objects;
}
