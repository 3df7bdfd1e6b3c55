/*
 * Raises OnReleased, with no data, whenever a pointer is released over this object's UI element.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// つまみから指が離れたことを知らせる部品。
/// </summary>
public class SliderReleaseNotifier : MonoBehaviour, IPointerUpHandler
{
    public event Action OnReleased;

    public void OnPointerUp(PointerEventData eventData)
    {
        OnReleased?.Invoke();
    }
}
