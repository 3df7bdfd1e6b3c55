using UnityEngine;

// Holds the screen requested for the next Home scene load; without a request
// the hub opens.
public static class HomeEntry
{
    private static bool hasRequest;
    private static HomeScreenId requested = HomeScreenId.Hub;

    // Clears any request left from a previous play session.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        hasRequest = false;
        requested = HomeScreenId.Hub;
    }

    /// <summary>
    /// A later call replaces an earlier one; only the last request is kept.
    /// </summary>
    public static void Request(HomeScreenId screen)
    {
        hasRequest = true;
        requested = screen;
    }

    /// <summary>
    /// Consumes the request, so a second call without a new Request returns Hub.
    /// </summary>
    public static HomeScreenId Take()
    {
        HomeScreenId screen = hasRequest ? requested : HomeScreenId.Hub;
        hasRequest = false;
        requested = HomeScreenId.Hub;
        return screen;
    }
}
