// Stand-in for UnityEngine.InputSystem.Key (Input System package): the key codes the game binds, with the package's numbers.
namespace UnityEngine.InputSystem
{
    /// <summary>Keys by their place on a US keyboard. Only the members the game reads; numbers as in the package.</summary>
    public enum Key
    {
        None = 0,
        Space = 1,
        Enter = 2,
        A = 15,
        C = 17,
        D = 18,
        E = 19,
        F = 20,
        H = 22,
        Q = 31,
        R = 32,
        S = 33,
        V = 36,
        W = 37,
        X = 38,
        Z = 40,
        Digit1 = 41,
        Digit2 = 42,
        Digit3 = 43,
        Digit4 = 44,
        Digit5 = 45,
        Digit6 = 46,
        Digit7 = 47,
        Digit8 = 48,
        Digit9 = 49,
        Digit0 = 50,
        LeftShift = 51,
        RightShift = 52,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        NumpadEnter = 77,
        F10 = 103,
    }
}
