/*
 * Closed set of states for a recall exercise, each a nested sealed record so callers can match on
 * its type. The later states carry the passage, the timing values and the indexes of related
 * messages forward from one state to the next.
 */
namespace BellaLio.App.Models;

public abstract record RecallGuruState
{
    public sealed record Idle : RecallGuruState;
    public sealed record AwaitingRecallTopic : RecallGuruState;
    public sealed record AwaitingTextSourceChoice : RecallGuruState;
    public sealed record AwaitingUserMemorizeText : RecallGuruState;
    public sealed record AwaitingReadTime(string Passage) : RecallGuruState;
    public sealed record ShowingText(int MemorizeMessageIndex, int SecondsLeft, int TotalSeconds, string Passage) : RecallGuruState;
    public sealed record AwaitingRecall(int MemorizeMessageIndex, int TotalSeconds, string Passage) : RecallGuruState;
    public sealed record ShowingAccuracy(int MemorizeMessageIndex, int AccuracyMessageIndex, int Accuracy, string Passage) : RecallGuruState;

    /// <summary>
    /// True only in ShowingText, the state that counts SecondsLeft down from TotalSeconds; every
    /// other state leaves input unlocked.
    /// </summary>
    public bool LocksUserInput => this is ShowingText;
}
