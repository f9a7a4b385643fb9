/*
 * Turns the shared chat thread and the Recall Guru state into what the chat view and memorize
 * panel display. BuildMessageRows walks every message once. It tags non-user messages shaped like
 * accuracy results with their parsed score, and it drops the memorize passage from the list in the
 * three states that carry a passage. UpdateMemorizePanel maps the same state onto the panel.
 */
using BellaLio.App.Controls;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Shared UI copy and layout for Recall Guru chat rows and the memorize panel.</summary>
public static class RecallGuruChatUi
{
    /// <summary>
    /// Chat rows for the shared thread, with Recall Guru accuracy metadata applied.
    /// </summary>
    public static List<ChatMessageRow> BuildMessageRows(ChatService chat)
    {
        var rg = chat.RecallGuru;
        var rows = new List<ChatMessageRow>();
        for (int i = 0; i < chat.Messages.Count; i++)
        {
            var m = chat.Messages[i];
            bool hideDuplicatePassage = false;
            bool useRg = false;
            int rgAccuracy = 0;
            bool showStartNew = false;
            // Messages whose role is user, in any letter case, are never treated as accuracy
            // results.
            bool rgAccuracyShape = !m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                && RecallGuruLogic.IsAccuracyMessage(m.Content);

            switch (rg.State)
            {
                case RecallGuruState.ShowingText showing:
                    // A message is hidden if it sits at the recorded memorize index, or if it is a
                    // non-user message whose trimmed text equals the trimmed passage. In any other
                    // state nothing is hidden.
                    hideDuplicatePassage = i == showing.MemorizeMessageIndex
                        || (!m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                            && m.Content.Trim() == showing.Passage.Trim());
                    break;
                case RecallGuruState.AwaitingRecall awaiting:
                    hideDuplicatePassage = i == awaiting.MemorizeMessageIndex
                        || (!m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                            && m.Content.Trim() == awaiting.Passage.Trim());
                    break;
                case RecallGuruState.ShowingAccuracy accuracy:
                    hideDuplicatePassage = i == accuracy.MemorizeMessageIndex
                        || (!m.Role.Equals("user", StringComparison.OrdinalIgnoreCase)
                            && m.Content.Trim() == accuracy.Passage.Trim());
                    break;
            }

            if (rgAccuracyShape)
            {
                useRg = true;
                // This tagging is applied regardless of state, so accuracy messages from earlier
                // rounds are tagged too.
                rgAccuracy = RecallGuruLogic.ParseAccuracyScore(m.Content);
            }

            if (!hideDuplicatePassage)
            {
                rows.Add(new ChatMessageRow
                {
                    Index = i,
                    Message = m,
                    UseRecallGuruAccuracy = useRg,
                    RecallGuruAccuracy = rgAccuracy,
                    RecallGuruShowStartNew = showStartNew
                });
            }
        }

        return rows;
    }

    public static void UpdateMemorizePanel(RecallGuruMemorizePanel panel, RecallGuruService rg)
    {
        switch (rg.State)
        {
            case RecallGuruState.ShowingText showing when !string.IsNullOrWhiteSpace(showing.Passage):
                panel.Apply(showing.Passage, showing.SecondsLeft, showing.TotalSeconds, hidden: false);
                break;
            case RecallGuruState.AwaitingRecall awaiting when !string.IsNullOrWhiteSpace(awaiting.Passage):
                // While awaiting recall, the passage is applied hidden with zero seconds left. A
                // blank passage or any other state hides the panel.
                panel.Apply(awaiting.Passage, 0, awaiting.TotalSeconds, hidden: true);
                break;
            default:
                panel.HidePanel();
                break;
        }
    }
}
