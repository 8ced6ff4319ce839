// Stand-in for the game's QuickMenuManager, the pause menu (the game, not available here).
using UnityEngine;

/// <summary>The pause menu; while it is open the player's keys do nothing in the game.</summary>
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
