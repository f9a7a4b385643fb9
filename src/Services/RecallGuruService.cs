/*
 * Runs a chat-based memorization drill as a state machine. The user sends a topic, picks
 * AI-generated or pasted text and sets a read time. The passage is then shown under a per-second
 * countdown, and the user's written recall is scored. State changes only through SetState, which
 * raises StateChanged. Topic, MemorizeText, SelectedModel and ReadSeconds are saved per chat
 * through Persist, so OnChatSelected and RestoreStateFromHistory can rebuild the drill from those
 * values and the chat's messages. The countdown runs unawaited under _countdownCts. Each score is
 * passed to RecallScheduleStore to set the next review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BellaLio.App;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Services;

public sealed class RecallGuruService
{
    private readonly ApiService _api;
    /// <summary>
    /// Token source of the running countdown, replaced by StartCountdown and cancelled by Clear and
    /// SkipMemorizeNow. Cancelling it stops RunCountdownAsync at its next delay, before it can move
    /// the state on.
    /// </summary>
    private CancellationTokenSource? _countdownCts;

    /// <summary>
    /// Raised after every state change, which includes once per second while the passage countdown
    /// runs.
    /// </summary>
    public event Action? StateChanged;

    public RecallGuruState State { get; private set; } = new RecallGuruState.Idle();

    public string? Topic { get; private set; }

    public string? MemorizeText { get; private set; }

    public string? SelectedModel { get; private set; }

    /// <summary>
    /// Thirty seconds is also the value restored by Clear and PrepareNextRecallRound, and the value
    /// the prompts offer as "default".
    /// </summary>
    public int ReadSeconds { get; private set; } = 30;

    public RecallGuruService(ApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// True for every state except Idle, including the countdown and score states.
    /// </summary>
    public bool IsActive => State is not RecallGuruState.Idle;

    /// <summary>Clears the bound chat session: timers, stored inputs, and Guru state.</summary>
    public void Clear(string? chatId)
    {
        // The countdown is cancelled first so a pending tick cannot overwrite the Idle state set
        // below.
        _countdownCts?.Cancel();
        _countdownCts = null;
        // With a null id the store returns at once, so in-memory fields reset but any saved file
        // stays.
        RecallGuruSessionStore.Clear(chatId);

        Topic = null;
        MemorizeText = null;
        SelectedModel = null;
        ReadSeconds = 30;
        SetState(new RecallGuruState.Idle());
    }

    /// <summary>
    /// Either reuses a Guru chat the chat service reports as reusable, or opens a new "recall_guru"
    /// chat with an intro bubble. Both paths end in AwaitingRecallTopic with the inputs saved. The
    /// method has no real awaits and completes synchronously.
    /// </summary>
    public async Task StartSessionAsync(ChatService chat, string? model, bool talkWithAi = false, CancellationToken ct = default)
    {
        chat.TalkWithAiMode = talkWithAi;

        // The reuse path adds no intro bubble, because the reused chat already holds the earlier
        // conversation.
        if (chat.TrySelectReusableRecallGuruSession())
        {
            Clear(chat.CurrentChatId);
            // Set after Clear, which resets it, so generation uses the chosen model.
            SelectedModel = model;
            SetState(new RecallGuruState.AwaitingRecallTopic());
            Persist(chat.CurrentChatId);
            await Task.CompletedTask;
            return;
        }

        // Clear runs before NewChat, so it deletes the saved inputs of the chat that was current
        // until now.
        Clear(chat.CurrentChatId);
        SelectedModel = model;
        chat.NewChat("recall_guru");
        chat.TalkWithAiMode = talkWithAi;
        chat.SetToolDisplayName("Recall Guru");
        SetState(new RecallGuruState.AwaitingRecallTopic());
        Persist(chat.CurrentChatId);
        const string guruIntro =
"""
🧠 Recall Guru

How it works: **1. Read** a passage → **2. Memorize** it → **3. Test recall** from memory.

Send a topic below, then choose **Generate text with AI** or **Paste my own study text**.
""";
        chat.AddAssistantBubble(guruIntro);
        chat.PersistCurrentMessages();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts a session, then feeds the topic in directly, skipping the topic prompt. A blank topic
    /// leaves the session waiting in AwaitingRecallTopic.
    /// </summary>
    public async Task StartWithTopicAsync(ChatService chat, string? model, string topic, CancellationToken ct = default)
    {
        await StartSessionAsync(chat, model, talkWithAi: false, ct);
        var cleaned = topic.Trim();
        if (cleaned.Length == 0)
        {
            return;
        }

        // Stores the trimmed topic as typed, while the bubble shows the CleanTopicDisplay form of
        // it.
        Topic = cleaned;
        Persist(chat.CurrentChatId);
        SetState(new RecallGuruState.AwaitingTextSourceChoice());
        chat.AddAssistantBubble(
            $"Got it: \"{RecallGuruLogic.CleanTopicDisplay(cleaned)}\".\n\n" +
            "Generate a study passage with AI, or paste your own text?");
        chat.PersistCurrentMessages();
    }

    public void OnChatSelected(ChatService chat)
    {
        // Selecting any other chat ends a running drill, so its messages are never taken as Guru
        // replies.
        if (chat.CurrentToolDisplayName != "Recall Guru")
        {
            // A null id resets the in-memory drill but keeps every saved file, so switching back
            // to the Guru chat can reload it.
            Clear(null);
            return;
        }

        var chatId = chat.CurrentChatId;
        // When nothing is stored, the fields keep their current values.
        var stored = chatId != null ? RecallGuruSessionStore.Load(chatId) : null;
        if (stored != null)
        {
            Topic = stored.Topic;
            MemorizeText = stored.Passage;
            SelectedModel = stored.Model;
            ReadSeconds = stored.ReadSeconds;
        }

        // Runs after the fields are loaded, because the restore logic reads MemorizeText, Topic
        // and ReadSeconds.
        RestoreStateFromHistory(chat);
    }

    /// <summary>
    /// Returns true when the Guru consumed the message, including input that is ignored because it
    /// is blank or the state is locked. Returns false so ordinary chat handling can take it. Each
    /// handled case adds the user bubble, replies, moves the state and then persists the messages
    /// once at the end.
    /// </summary>
    public async Task<bool> TryHandleUserMessageAsync(ChatService chat, string text, CancellationToken ct = default)
    {
        if (!IsActive && chat.CurrentToolDisplayName != "Recall Guru")
        {
            return false;
        }

        // An Idle state inside a Guru chat means in-memory state was lost, for example through
        // Clear(null), so it is rebuilt from history first.
        if (State is RecallGuruState.Idle && chat.CurrentToolDisplayName == "Recall Guru")
        {
            RestoreStateFromHistory(chat);
        }

        if (State is RecallGuruState.Idle)
        {
            return false;
        }

        // Locked states swallow the input without adding any bubble.
        if (State.LocksUserInput)
        {
            return true;
        }

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }

        chat.AddUserBubble(trimmed);
        chat.EnsureRecallGuruSessionCommitted();

        switch (State)
        {
            case RecallGuruState.AwaitingRecallTopic:
                // A generate or paste command sent before any topic is refused, so it is never
                // stored as the topic.
                if (RecallGuruLogic.WantsGenerate(trimmed) || RecallGuruLogic.UserWillPaste(trimmed))
                {
                    chat.AddAssistantBubble("First send a topic (for example: Newton's Laws of Motion), then tap Generate or Paste.");
                    break;
                }

                // Unlike StartWithTopicAsync, this path stores the CleanTopicDisplay form as the
                // topic.
                Topic = RecallGuruLogic.CleanTopicDisplay(trimmed);
                Persist(chat.CurrentChatId);
                SetState(new RecallGuruState.AwaitingTextSourceChoice());
                chat.AddAssistantBubble(
                    $"Got it: \"{Topic}\".\n\n" +
                    "Generate a study passage with AI, or paste your own text?");
                break;

            case RecallGuruState.AwaitingTextSourceChoice:
                // The reply is lowercased before matching, and paste is tested first, so a reply
                // matching both choices takes the paste path.
                var choice = trimmed.ToLowerInvariant();
                if (RecallGuruLogic.UserWillPaste(choice))
                {
                    SetState(new RecallGuruState.AwaitingUserMemorizeText());
                    chat.AddAssistantBubble($"Perfect. Paste the exact text you want to memorize for \"{Topic}\".");
                }
                else if (RecallGuruLogic.WantsGenerate(choice))
                {
                    AskReadTimeBeforeGenerate(chat);
                }
                else
                {
                    chat.AddAssistantBubble("Just tell me: should I \"generate\" the passage, or will you \"paste\" the exact text?");
                }
                break;

            case RecallGuruState.AwaitingUserMemorizeText:
                // Rejects input that RecallGuruLogic treats as a command rather than study text;
                // the state stays the same so the user can paste again.
                if (!RecallGuruLogic.IsValidMemorizePassage(trimmed))
                {
                    chat.AddAssistantBubble(
                        "That looks like a command, not study text. Paste the full passage you want to memorize, or type **generate** to create one.");
                    break;
                }

                AskReadTime(chat, trimmed);
                break;

            // A null or blank Passage marks the generate path from AskReadTimeBeforeGenerate;
            // otherwise it holds the pasted text from AskReadTime.
            case RecallGuruState.AwaitingReadTime readTime:
                // The 5–120 range and the "default" reply are handled inside
                // TryResolveReadSeconds, which may also return a hint about how the passage was
                // cleaned.
                if (!RecallGuruLogic.TryResolveReadSeconds(trimmed, out var resolvedSecs, out var memorizeCleanupHint))
                {
                    chat.AddAssistantBubble("Please send how many seconds to show the memorization text (5–120). Example: 30. Or reply \"default\" for 30 seconds.");
                    break;
                }

                if (!string.IsNullOrWhiteSpace(memorizeCleanupHint))
                {
                    chat.AddAssistantBubble(memorizeCleanupHint);
                }

                if (string.IsNullOrWhiteSpace(readTime.Passage))
                {
                    await GeneratePassageAfterReadTimeAsync(chat, resolvedSecs, ct);
                }
                else
                {
                    BeginMemorizeRound(chat, readTime.Passage, resolvedSecs);
                }

                break;

            case RecallGuruState.AwaitingRecall recall:
                // MemorizeText takes priority; the passage captured in the state is used only when
                // MemorizeText is null.
                var passage = MemorizeText ?? recall.Passage;
                if (!RecallGuruLogic.IsValidMemorizePassage(passage))
                {
                    SetState(new RecallGuruState.AwaitingTextSourceChoice());
                    chat.AddAssistantBubble(
                        "No valid memorization passage was set. Reply **generate** for a new passage or **paste** to provide your own text.");
                    break;
                }

                var accuracy = RecallGuruLogic.ComputeAccuracy(passage, trimmed);
                var comparisonMd = RecallGuruLogic.BuildComparisonMarkdown(passage, trimmed);
                // A missing topic falls back to "Recall practice", so every scored attempt still
                // gets a review entry.
                RecallScheduleStore.ScheduleAfterAttempt(Topic ?? "Recall practice", accuracy, "Recall Guru");
                var accuracyMsg = chat.AddAssistantBubble(
                    $"You scored **{accuracy}/100** on recall accuracy.{comparisonMd}");
                // Keeps the memorize bubble index and the passage so ReadAgain can rerun the
                // countdown on the same bubble.
                SetState(new RecallGuruState.ShowingAccuracy(recall.MemorizeMessageIndex, accuracyMsg, accuracy, passage));
                break;

            case RecallGuruState.ShowingAccuracy:
                // Only the exact retry words rerun the countdown; any other reply is taken as a
                // new topic and restarts at the source choice.
                if (IsRetryCommand(trimmed))
                {
                    ReadAgain(chat);
                }
                else
                {
                    Topic = RecallGuruLogic.CleanTopicDisplay(trimmed);
                    Persist(chat.CurrentChatId);
                    SetState(new RecallGuruState.AwaitingTextSourceChoice());
                    chat.AddAssistantBubble(
                        $"Got it: \"{Topic}\".\n\n" +
                        "Generate a study passage with AI, or paste your own text?");
                }

                break;

            // States with no case here return false. The user bubble has already been added, and
            // the messages are not persisted on this path.
            default:
                return false;
        }

        chat.PersistCurrentMessages();
        return true;
    }

    /// <summary>
    /// Ends the timed display early, and only while ShowingText. It keeps the same bubble index,
    /// total seconds and passage, so scoring works exactly as it would after the timer ran out.
    /// </summary>
    public void SkipMemorizeNow(ChatService chat)
    {
        if (State is not RecallGuruState.ShowingText showing)
        {
            return;
        }

        try
        {
            _countdownCts?.Cancel();
            SetState(new RecallGuruState.AwaitingRecall(
                showing.MemorizeMessageIndex,
                showing.TotalSeconds,
                showing.Passage));
            chat.AddAssistantBubble("Ready when you are. Write what you remember.");
            chat.PersistCurrentMessages();
        }
        catch { }
    }

    /// <summary>
    /// Matches whole words only, after trimming and lowercasing: " Retry " matches, "retry please"
    /// does not.
    /// </summary>
    private static bool IsRetryCommand(string input)
    {
        var lower = input.Trim().ToLowerInvariant();
        return lower is "retry" or "again" or "try again" or "same" or "read again";
    }

    /// <summary>
    /// Reruns the countdown on the existing passage bubble without adding a new one. It uses the
    /// current ReadSeconds, not the seconds stored in the score state.
    /// </summary>
    public void ReadAgain(ChatService chat)
    {
        if (State is not RecallGuruState.ShowingAccuracy accuracy)
        {
            return;
        }

        var memorizeIndex = accuracy.MemorizeMessageIndex;
        var passage = MemorizeText ?? accuracy.Passage;
        if (string.IsNullOrWhiteSpace(passage))
        {
            return;
        }

        StartCountdown(chat, memorizeIndex, ReadSeconds, passage);
    }

    /// <summary>
    /// Clear also resets SelectedModel to null and nothing here sets it again, so a later
    /// generation sends the fallback model string.
    /// </summary>
    public void StartNewRound(ChatService chat)
    {
        Clear(chat.CurrentChatId);
        PrepareNextRecallRound(chat);
        chat.PersistCurrentMessages();
    }

    private void PrepareNextRecallRound(ChatService chat)
    {
        // Clearing these fields and saving them means a reload cannot bring back the previous
        // passage.
        Topic = null;
        MemorizeText = null;
        ReadSeconds = 30;
        Persist(chat.CurrentChatId);
        SetState(new RecallGuruState.AwaitingRecallTopic());
        chat.AddAssistantBubble(
            "Send a topic to recall, then tap **Generate text with AI** or **Paste my own study text**.\n" +
            "Flow: Read → Memorize → Test recall.");
    }

    /// <summary>
    /// Clearing MemorizeText makes the AwaitingReadTime(null) state mark the generate path. It also
    /// stops RestoreStateFromHistory from matching an old passage bubble.
    /// </summary>
    private void AskReadTimeBeforeGenerate(ChatService chat)
    {
        MemorizeText = null;
        Persist(chat.CurrentChatId);
        SetState(new RecallGuruState.AwaitingReadTime(null));
        chat.AddAssistantBubble("How many seconds should I show the memorization text? (5–120, or reply \"default\" for 30 seconds.)");
    }

    /// <summary>
    /// The trimmed text is saved before the read time is asked, so reopening the chat keeps the
    /// pasted passage.
    /// </summary>
    private void AskReadTime(ChatService chat, string passage)
    {
        MemorizeText = passage.Trim();
        Persist(chat.CurrentChatId);
        SetState(new RecallGuruState.AwaitingReadTime(MemorizeText));
        chat.AddAssistantBubble("How many seconds should I show this text? (5–120, or reply \"default\" for 30 seconds.)");
    }

    /// <summary>
    /// Asks the dedicated passage endpoint first. If that returns an error or no extractable
    /// passage, it retries once through PostAsync with a "/passage --short" keyword. If both fail,
    /// it returns to AwaitingTextSourceChoice with an explanation. The loading flag is cleared in
    /// finally on every path.
    /// </summary>
    private async Task GeneratePassageAfterReadTimeAsync(ChatService chat, int secs, CancellationToken ct)
    {
        var topic = Topic?.Trim() ?? "";
        // The topic can be missing when the state was rebuilt without one, so the user is asked
        // for it instead of calling the API.
        if (topic.Length == 0)
        {
            SetState(new RecallGuruState.AwaitingRecallTopic());
            chat.AddAssistantBubble("What topic should I generate a passage for?");
            return;
        }

        // Saved before any network call, so the chosen time survives a failed generation.
        ReadSeconds = secs;
        Persist(chat.CurrentChatId);
        chat.SetLoadingState(true);
        chat.AddAssistantBubble("Creating your memorization passage…");
        chat.NotifyPublic();

        try
        {
            if (!NetworkUtils.IsConnected())
            {
                SetState(new RecallGuruState.AwaitingTextSourceChoice());
                chat.AddAssistantBubble("No internet connection. Please turn on Wi‑Fi or mobile data, then try again.");
                return;
            }

            var res = await _api.PostRecallGuruPassageAsync(new ApiRequest
            {
                Keyword = topic,
                Tool = "Recall Guru",
                Params = new Dictionary<string, string>
                {
                    ["model"] = SelectedModel ?? "Zensanex AI",
                    ["topic"] = topic,
                    ["recall_guru_passage"] = "true",
                    ["stage"] = "START"
                }
            }, ct);

            // Any error on the first call counts as an empty passage, which sends control to the
            // fallback request.
            var passage = string.IsNullOrWhiteSpace(res.Error)
                ? RecallGuruLogic.ExtractPassage(res.ResponseText)
                : "";

            if (string.IsNullOrWhiteSpace(passage))
            {
                var retry = await _api.PostAsync(new ApiRequest
                {
                    Keyword = "/passage --short " + topic,
                    Tool = "Recall Guru",
                    Params = new Dictionary<string, string>
                    {
                        ["model"] = SelectedModel ?? "Zensanex AI",
                        ["topic"] = topic,
                        ["stage"] = "START"
                    }
                }, ct);

                if (string.IsNullOrWhiteSpace(retry.Error))
                {
                    passage = RecallGuruLogic.ExtractPassage(retry.ResponseText);
                }

                if (string.IsNullOrWhiteSpace(passage))
                {
                    SetState(new RecallGuruState.AwaitingTextSourceChoice());
                    // The message is built from the first response, res.
                    chat.AddAssistantBubble(RecallGuruPassageFailureMessage(res, topic));
                    return;
                }
            }

            BeginMemorizeRound(chat, passage, secs);
        }
        catch (Exception ex)
        {
            chat.SetErrorMessage(ex.Message);
            SetState(new RecallGuruState.AwaitingTextSourceChoice());
        }
        finally
        {
            chat.SetLoadingState(false);
            chat.NotifyPublic();
        }
    }

    /// <summary>
    /// Validates and stores the passage, posts it as a bubble, and starts the countdown. The
    /// bubble's index anchors the later states and the history restore.
    /// </summary>
    private void BeginMemorizeRound(ChatService chat, string passage, int secs)
    {
        var clean = passage.Trim();
        if (!RecallGuruLogic.IsValidMemorizePassage(clean))
        {
            SetState(new RecallGuruState.AwaitingTextSourceChoice());
            chat.AddAssistantBubble("That passage was too short. Reply \"generate\" or \"paste\" to try again.");
            return;
        }

        MemorizeText = clean;
        ReadSeconds = secs;
        Persist(chat.CurrentChatId);

        var memorizeIndex = chat.AddAssistantBubble(clean);
        StartCountdown(chat, memorizeIndex, secs, clean);
    }

    /// <summary>
    /// Cancels any earlier countdown so only one keeps updating State. The new task is discarded,
    /// so exceptions other than cancellation are not observed here.
    /// </summary>
    private void StartCountdown(ChatService chat, int memorizeMessageIndex, int totalSeconds, string passage)
    {
        _countdownCts?.Cancel();
        _countdownCts = new CancellationTokenSource();
        var ct = _countdownCts.Token;
        _ = RunCountdownAsync(chat, memorizeMessageIndex, totalSeconds, passage, ct);
    }

    /// <summary>
    /// Counts s from totalSeconds down to 1, publishing ShowingText and waiting one second each
    /// time. With totalSeconds 3, the remaining values 3, 2 and 1 are shown over about three
    /// seconds before AwaitingRecall. A value of 0 or less skips the loop and goes straight to
    /// recall. Cancellation is swallowed, leaving whatever state the canceller set.
    /// </summary>
    private async Task RunCountdownAsync(
        ChatService chat,
        int memorizeMessageIndex,
        int totalSeconds,
        string passage,
        CancellationToken ct)
    {
        try
        {
            for (var s = totalSeconds; s >= 1; s--)
            {
                SetState(new RecallGuruState.ShowingText(memorizeMessageIndex, s, totalSeconds, passage));
                await Task.Delay(1000, ct);
            }

            SetState(new RecallGuruState.AwaitingRecall(memorizeMessageIndex, totalSeconds, passage));
            chat.AddAssistantBubble("⏱️ Time is up. Now recall and write what you remember.");
            chat.PersistCurrentMessages();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Checks in order. If the current passage bubble exists, the round is either finished or
    /// awaiting recall. Otherwise a saved topic means the source choice is pending, and with
    /// neither the drill asks for a topic. Example: passage bubble at index 4 and a score at index
    /// 7 gives 7 &gt; 4, so the round counts as finished and AwaitingRecallTopic is set.
    /// </summary>
    private void RestoreStateFromHistory(ChatService chat)
    {
        var passage = MemorizeText?.Trim() ?? "";
        if (passage.Length > 0)
        {
            var idx = chat.FindLastAssistantMessageIndex(passage);
            // A negative index means the passage bubble is not in this chat, so the checks fall
            // through to the topic.
            if (idx >= 0)
            {
                // A score after the current passage means the round finished, so the next message
                // starts a new topic rather than being scored again.
                if (FindLastAccuracyMessageIndex(chat) > idx)
                {
                    SetState(new RecallGuruState.AwaitingRecallTopic());
                    return;
                }

                // The saved ReadSeconds serves as the total, since the original countdown's value
                // is not stored.
                SetState(new RecallGuruState.AwaitingRecall(idx, ReadSeconds, passage));
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(Topic))
        {
            SetState(new RecallGuruState.AwaitingTextSourceChoice());
            return;
        }

        SetState(new RecallGuruState.AwaitingRecallTopic());
    }

    /// <summary>
    /// A chat without an id has nothing to key the file on, so nothing is saved.
    /// </summary>
    private void Persist(string? chatId)
    {
        if (string.IsNullOrEmpty(chatId))
        {
            return;
        }

        RecallGuruSessionStore.Save(chatId, Topic, MemorizeText, SelectedModel, ReadSeconds);
    }

    /// <summary>
    /// Scans from the newest message back and returns the first non-user message that
    /// RecallGuruLogic recognizes as a score. It returns -1 when there is none, which never exceeds
    /// a found passage index.
    /// </summary>
    private static int FindLastAccuracyMessageIndex(ChatService chat)
    {
        for (var i = chat.Messages.Count - 1; i >= 0; i--)
        {
            var m = chat.Messages[i];
            if (!string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase) &&
                RecallGuruLogic.IsAccuracyMessage(m.Content))
            {
                return i;
            }
        }

        return -1;
    }

    private void SetState(RecallGuruState state)
    {
        State = state;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Known passage-failure codes produce the generic retry text. Otherwise the API's own message
    /// is shown, unless it is empty or looks like an internal code ("passage_failed",
    /// "recall_guru_…", "groq_…"), in which case the generic text is used.
    /// </summary>
    private static string RecallGuruPassageFailureMessage(ApiResponse res, string topic)
    {
        if (string.Equals(res.Error, "passage_failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(res.FailReason, "recall_guru_empty", StringComparison.OrdinalIgnoreCase))
        {
            return $"I couldn't create a good passage for \"{topic}\" right now. Reply \"generate\" to try again, or \"paste\" to use your own text.";
        }

        var apiMsg = ApiErrorMessages.FromResponse(res).Trim();
        if (apiMsg.Length > 0
            && !string.Equals(apiMsg, "passage_failed", StringComparison.OrdinalIgnoreCase)
            && !apiMsg.Contains("recall_guru_", StringComparison.OrdinalIgnoreCase)
            && !apiMsg.StartsWith("groq_", StringComparison.OrdinalIgnoreCase))
        {
            return apiMsg;
        }

        return $"I couldn't create a good passage for \"{topic}\" right now. Reply \"generate\" to try again, or \"paste\" to use your own text.";
    }
}
