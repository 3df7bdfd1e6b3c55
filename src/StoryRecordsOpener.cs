/*
 * Raises the global story-records request event whenever Open is called.
 */
using UnityEngine;

public class StoryRecordsOpener : MonoBehaviour
{
    public void Open()
    {
        GameEvents.RaiseStoryRecordsRequested();
    }
}
