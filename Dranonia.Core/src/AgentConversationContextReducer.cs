/*
 * Trims a chat history to the most recent valid turns that fit both a turn limit and a character
 * budget, and keeps them in chronological order. It first filters and canonicalizes turns, then
 * walks backward from the newest while both limits allow, then reverses what it kept.
 */
using System;
using System.Collections.Generic;

namespace Dranonia.Core;

public static class AgentConversationContextReducer
{
    public const int DefaultMaximumTurns = 20;
    public const int DefaultMaximumCharacters = 16000;

    public static IReadOnlyList<AgentChatTurn> Reduce(
        IEnumerable<AgentChatTurn> source,
        int maximumTurns = DefaultMaximumTurns,
        int maximumCharacters = DefaultMaximumCharacters)
    {
        // Both limits must be at least 1, and smaller values throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumTurns, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCharacters, 1);

        var history = new List<AgentChatTurn>();
        foreach (AgentChatTurn turn in source)
        {
            string role = turn.Role?.Trim().ToLowerInvariant() ?? string.Empty;
            string text = turn.Text?.Trim() ?? string.Empty;
            // Roles are trimmed and lowercased, so " User " becomes "user". Turns with empty text
            // or any other role are dropped.
            if (text.Length == 0 || role is not ("system" or "user" or "assistant"))
            {
                continue;
            }

            // Consecutive duplicates, meaning the same role and the same trimmed text, collapse to
            // one. Repeats that are not adjacent are kept.
            if (history.Count > 0
                && string.Equals(history[^1].Role, role, StringComparison.Ordinal)
                && string.Equals(history[^1].Text, text, StringComparison.Ordinal))
            {
                continue;
            }

            history.Add(new AgentChatTurn(role, text));
        }

        var reversed = new List<AgentChatTurn>(Math.Min(maximumTurns, history.Count));
        int characters = 0;
        for (int index = history.Count - 1; index >= 0 && reversed.Count < maximumTurns; index--)
        {
            AgentChatTurn turn = history[index];
            // The newest kept turn is always included, even if it alone exceeds maximumCharacters.
            // After that, collection stops at the first turn that would overflow. For example,
            // with a budget of 100 and newest turns of 60 and then 50 characters, only the
            // 60-character turn is kept.
            if (reversed.Count > 0 && characters + turn.Text.Length > maximumCharacters)
            {
                break;
            }

            reversed.Add(turn);
            characters += turn.Text.Length;
        }

        // Restores oldest-first order.
        reversed.Reverse();
        return reversed;
    }
}
