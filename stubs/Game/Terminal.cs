// Stand-in for the game's ship terminal, its nodes and keywords (the game, not available here).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>What the terminal shows for a command, and what reaching it does (buying an upgrade).</summary>
public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public bool buyUnlockable;
    public int shipUnlockableID = -1;
    public bool isConfirmationNode;
    public bool overrideOptions;
    public int itemCost;
    public int playSyncedClip = -1;
    public CompatibleNoun[] terminalOptions;
}

/// <summary>A word the terminal knows; a verb lists the nouns it takes and where each leads.</summary>
public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    /// <summary>The terminal's own answers: 0 an unknown word, 1 too few credits, 2 already bought.</summary>
    public TerminalNode[] specialNodes = new TerminalNode[0];
}

/// <summary>The ship's terminal: the typed words are matched against the current node's options, then the
/// keywords; a node that buys spends the group's credits.</summary>
public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    /// <summary>How many characters at the end of the screen the player has typed.</summary>
    public int textAdded;
    public TerminalNodesList terminalNodes;
    public int groupCredits;
    public TerminalNode currentNode;

    /// <summary>Stand-in-only: the player types text and presses Enter; returns the screen.</summary>
    public string Submit(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        LoadNewNode(ParsePlayerSentence());
        return screenText.text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string s = screenText.text;
        string typed = s.Substring(s.Length - Mathf.Clamp(textAdded, 0, s.Length));
        string[] words = new string(typed.Where(c => !char.IsPunctuation(c)).ToArray()).ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        // A node waiting for an answer (confirm or deny) takes it first.
        CompatibleNoun option = currentNode?.terminalOptions?.FirstOrDefault(o => o?.noun != null && o.noun.word == words[0]);
        if (option != null) return option.result;
        TerminalKeyword first = terminalNodes.allKeywords.FirstOrDefault(k => k.word == words[0]);
        if (first == null) return terminalNodes.specialNodes[0];
        if (!first.isVerb) return first.specialKeywordResult ?? terminalNodes.specialNodes[0];
        foreach (string w in words.Skip(1))
        {
            CompatibleNoun n = first.compatibleNouns?.FirstOrDefault(c => c?.noun != null && c.noun.word == w);
            if (n != null) return n.result;
        }
        return terminalNodes.specialNodes[0];
    }

    /// <summary>Shows a node; one that buys an upgrade first checks the credits and that it isn't owned.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        if (node.buyUnlockable)
        {
            UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
            if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) node = terminalNodes.specialNodes[2];
            else if (groupCredits < node.itemCost) node = With(terminalNodes.specialNodes[1], node.itemCost);
            else StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits - node.itemCost);
        }
        string text = node.displayText.Replace("[playerCredits]", "$" + groupCredits).Replace("[totalCost]", "$" + node.itemCost);
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n") + text;
        textAdded = 0;
        currentNode = node;
    }

    // The "can't afford" answer quotes the cost of what was asked for.
    private static TerminalNode With(TerminalNode n, int cost) { n.itemCost = cost; return n; }
}
