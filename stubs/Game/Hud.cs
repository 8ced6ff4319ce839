// Stand-in for the game's HUDManager (the game, not available here): tips are printed instead of shown.
using System;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The tip box; printed as `tip: HEADER: BODY`.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Console.WriteLine($"tip: {headerText}: {bodyText}");
}
