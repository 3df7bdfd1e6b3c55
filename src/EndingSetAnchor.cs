/*
 * Holds deck, sea and helicopter placement for the ending set, all stored relative to this
 * anchor's transform. The component only carries values and moves nothing itself.
 */
using UnityEngine;

/// <summary>
/// 甲板の置きもの(ヘリなど)の目印。
/// 目印そのものは動かない。甲板の高さ・海面の高さ・甲板の真ん中と向き・
/// ヘリの場所と向きを、この目印から見た値で持つ
/// </summary>
public class EndingSetAnchor : MonoBehaviour
{
    [Tooltip("甲板の上の面の高さ(この目印から見た高さ, m)")]
    [SerializeField] private float deckHeight;
    [Tooltip("海面の高さ(この目印から見た高さ, m)。甲板(戦闘の地面)は 0 で、海はその下にある")]
    [SerializeField] private float seaHeight = -15f;
    [Tooltip("甲板の真ん中(この目印から見た位置)")]
    [SerializeField] private Vector3 deckCenter;
    [Tooltip("甲板の長い向き(水平。ヘリから甲板の真ん中へ向く方)")]
    [SerializeField] private Vector3 deckForward = Vector3.forward;
    [Tooltip("脱出用ヘリの場所と向き(この目印から見た値。ヘリは景色から外して、リグの方に入れてある)")]
    [SerializeField] private Vector3 heliPosition;
    [SerializeField] private Quaternion heliRotation = Quaternion.identity;

    public float DeckHeight => deckHeight;
    public float SeaHeight => seaHeight;
    public Vector3 DeckCenter => deckCenter;
    public Vector3 DeckForward => deckForward;
    public Vector3 HeliPosition => heliPosition;
    public Quaternion HeliRotation => heliRotation;

    /// <summary>目印の値をまとめて決める</summary>
    public void Setup(float newDeckHeight, float newSeaHeight, Vector3 newDeckCenter, Vector3 newDeckForward,
        Vector3 newHeliPosition, Quaternion newHeliRotation)
    {
        // Setup overwrites all six values together, and deckForward is stored exactly as given,
        // without normalizing.
        deckHeight = newDeckHeight;
        seaHeight = newSeaHeight;
        deckCenter = newDeckCenter;
        deckForward = newDeckForward;
        heliPosition = newHeliPosition;
        heliRotation = newHeliRotation;
    }
}
