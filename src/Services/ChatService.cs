/*
 * Holds the app's chat state (open chat id, message list, active tool context, loading and error
 * flags) and keeps a list of sessions plus one message file per chat as JSON under the local
 * application data folder. A user turn goes through SendMessageAsync or EditMessageAsync. These
 * append or truncate Messages, build a parameter dictionary from the Talk, debate, generic-tool,
 * summary and logging merges, and then run FetchAssistantReplyAsync one at a time behind
 * _sendGate. StartToolSessionAsync opens a tool chat and fetches its first assistant message
 * separately. Every pending reply carries a ReplyRequestContext, and it is dropped if
 * InvalidateInFlightReplies has run or the chat or last user message has changed since. Each
 * Notify recomputes the header reference images and raises StateChanged, on the main window's
 * dispatcher when called from another thread.
 */
using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

public sealed class ChatService
{
    private readonly ApiService _api;
    private readonly string _storageDir;
    /// <summary>
    /// When true, UpsertSession and PersistMessages write nothing while Messages has no user
    /// message with content, so a plain, Talk or Recall Guru chat that is opened but never used
    /// leaves no session record or file. StartTalkGreetingAsync, StartToolSessionAsync,
    /// CommitSessionFromMessages and EnsureRecallGuruSessionCommitted clear it.
    /// </summary>
    private bool _delayPersistUntilFirstUserMessage;
    /// <summary>
    /// Single-slot gate that SendMessageAsync and EditMessageAsync take around
    /// FetchAssistantReplyAsync, so replies are fetched one after another. StartToolSessionAsync
    /// and the Recall Guru path do not take it.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Request generation counter. InvalidateInFlightReplies bumps it with Interlocked, each
    /// request copies it into its ReplyRequestContext with Volatile.Read, and a reply whose copy no
    /// longer matches is discarded.
    /// </summary>
    private int _replyGeneration;

    /// <summary>
    /// Set by NewChat and NewTalkChat to the current Unix time in milliseconds as text, and used as
    /// the file name of the chat's message JSON. It is null only until the first chat is opened.
    /// </summary>
    public string? CurrentChatId { get; private set; }
    /// <summary>
    /// Replaced by a new list on every chat switch rather than cleared. Reply checks look up the
    /// pending user message by id in whichever list is current.
    /// </summary>
    public List<ChatMessage> Messages { get; private set; } = new();
    /// <summary>
    /// Display name taken from AppConstants.ToolApiNames. Many Is...Active checks compare it to
    /// literal names, so a map value that differs from those literals only matches through the
    /// session's tool id.
    /// </summary>
    public string? CurrentToolDisplayName { get; private set; }
    /// <summary>
    /// When true, requests carry talk_with_ai=1, replies go through the conversational pipeline
    /// with spoken fields, and speech playback is stopped before each new turn.
    /// </summary>
    public bool TalkWithAiMode { get; set; }
    /// <summary>
    /// Debate fields are filled when a debate_master session starts or when one is reopened, and
    /// MergeDebateSessionParams sends them as topic, side and model.
    /// </summary>
    public string? DebateTopic { get; private set; }
    public string? DebateSide { get; private set; }
    public string? DebateModel { get; private set; }

    /// <summary>
    /// Generic tool context. It is stored in the session record by UpsertSession and brought back
    /// by RestoreGenericToolContext or EnsureGenericToolContextLoaded.
    /// </summary>
    public string? ToolSessionTopic { get; private set; }
    public string? ToolSessionModel { get; private set; }
    public string? ToolSelectedSteps { get; private set; }
    /// <summary>
    /// The Career Launch fields are not part of the record that UpsertSession writes, so they exist
    /// only in memory for the session started in this run. ClearGenericToolContext resets them.
    /// </summary>
    public string? CareerLaunchResumeSummary { get; private set; }
    public string? CareerLaunchRole { get; private set; }
    public string? CareerLaunchInterviewType { get; private set; }
    public string? CareerLaunchCandidateName { get; private set; }
    /// <summary>
    /// Set together with PendingInterviewFeedback when a career_launch reply arrives for stage
    /// INTERVIEW_COMPLETE. Only ClearInterviewFeedback resets both.
    /// </summary>
    public bool InterviewFeedbackReady { get; private set; }
    public InterviewFeedbackPayload? PendingInterviewFeedback { get; private set; }
    /// <summary>
    /// StagePro settings from the start payload. MergeGenericToolSessionParams sends them as
    /// scenario, ai_role and duration, and they also feed the sticky image key and the image
    /// exclusions.
    /// </summary>
    public string? StageProScenario { get; private set; }
    public string? StageProAiRole { get; private set; }
    public string? StageProDuration { get; private set; }
    /// <summary>
    /// Set when a teachers session starts and sent as lesson_plan on every later request of that
    /// route.
    /// </summary>
    public string? TeachersLessonPlan { get; private set; }
    /// <summary>
    /// Write&amp;Check task settings from the start payload. They are used as defaults when
    /// analysis results are stored.
    /// </summary>
    public string? WriteCheckTaskType { get; private set; }
    public string? WriteCheckCitationStyle { get; private set; }
    /// <summary>
    /// Research depth from a researcher start payload, defaulting to Survey.
    /// </summary>
    public string? ResearchDepth { get; private set; }
    /// <summary>
    /// Master gate for header images. When false, PipelineImageUrls attaches no images and
    /// ReferenceImageUrls is emptied. NewChat and NewTalkChat reset it to false.
    /// </summary>
    public bool LandscapeReferenceImages { get; set; }

    /// <summary>Matches MAUI header images icon — toggles filtered pipeline + widescreen gallery.</summary>
    public bool LandscapeImagesEnabled { get; set; } = true;

    /// <summary>Wide chat panel beside gallery on landscape UI/API replies.</summary>
    public bool LandscapeChatPanelEnabled { get; set; } = true;

    /// <summary>
    /// Recomputed on every Notify by SyncReferenceImagesFromMessages. It holds at most six filtered
    /// URLs, or is empty when images are off.
    /// </summary>
    public IReadOnlyList<string> ReferenceImageUrls { get; private set; } = Array.Empty<string>();

    /// <summary>Hold last usable topic images in sticky landscape mode (e.g. follow-up turns without photos).</summary>
    private List<string> _stickyReferenceImageUrls = new();
    /// <summary>
    /// StickyTopicKey value that the sticky list belongs to. A different key empties the list
    /// before it is reused.
    /// </summary>
    private string? _stickyReferenceTopicKey;

    /// <summary>
    /// True from the moment a user turn is added until its reply is stored or fails. It is cleared
    /// only by the request whose context is still valid, or by InvalidateInFlightReplies.
    /// </summary>
    public bool IsLoading { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// Single change signal for the UI. Notify raises it after the reference images are refreshed,
    /// so handlers read up-to-date image lists.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>
    /// Notify re-runs SyncReferenceImagesFromMessages, so the header gallery empties or refills at
    /// once without losing the sticky list.
    /// </summary>
    public void ToggleLandscapeImagesEnabled()
    {
        LandscapeImagesEnabled = !LandscapeImagesEnabled;
        Notify();
    }

    public void ToggleLandscapeChatPanelEnabled()
    {
        LandscapeChatPanelEnabled = !LandscapeChatPanelEnabled;
        Notify();
    }

    /// <summary>
    /// Builds the service and loads the session list, which may delete files of sessions that never
    /// got real content.
    /// </summary>
    public ChatService(ApiService api)
    {
        _api = api;
        RecallGuru = new RecallGuruService(api);
        // Recall Guru state changes go out through this service's Notify, so listeners subscribe
        // to one event only.
        RecallGuru.StateChanged += () => Notify();
        _storageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLio", "chats");
        // Creates the chats folder if it is missing. SaveSessions and SaveMessages write into it
        // without creating it.
        Directory.CreateDirectory(_storageDir);
        LoadSessions();
    }

    public RecallGuruService RecallGuru { get; }

    /// <summary>
    /// Kept newest first. UpsertSession moves a changed session to index 0 and LoadSessions sorts
    /// by LastMessageTime.
    /// </summary>
    private List<ChatSession> _sessions = new();
    public IReadOnlyList<ChatSession> Sessions => _sessions;

    /// <summary>
    /// Reads sessions.json, removes sessions that fail IsPersistableSession along with their
    /// message files, trims greeting-only Recall Guru sessions to the newest one, then sorts newest
    /// first.
    /// </summary>
    public void LoadSessions()
    {
        var path = Path.Combine(_storageDir, "sessions.json");
        _sessions = JsonFile.ReadList<ChatSession>(path);
        // Example: a plain chat whose file holds only the fixed greeting, or a Recall Guru chat
        // with no user message, is listed here and removed.
        var emptyIds = _sessions.Where(s => !IsPersistableSession(s.Id)).Select(s => s.Id).ToList();
        foreach (var id in emptyIds)
        {
            // A failed file delete is ignored, and the session is still dropped from the list.
            try { File.Delete(MessagesPath(id)); } catch { }
        }

        if (emptyIds.Count > 0)
        {
            _sessions.RemoveAll(s => emptyIds.Contains(s.Id));
            // sessions.json is rewritten only when something was removed.
            SaveSessions();
        }

        // Keep only latest Recall Guru opening-only session.
        var greetingOnlyRecall = _sessions
            .Where(s => string.Equals(s.ToolId, "recall_guru", StringComparison.OrdinalIgnoreCase)
                        && IsGreetingOnlyRecallGuruSession(s.Id))
            .OrderByDescending(s => s.LastMessageTime)
            .Skip(1)
            .Select(s => s.Id)
            .ToList();
        foreach (var id in greetingOnlyRecall)
        {
            try { File.Delete(MessagesPath(id)); } catch { }
        }
        if (greetingOnlyRecall.Count > 0)
        {
            _sessions.RemoveAll(s => greetingOnlyRecall.Contains(s.Id));
            SaveSessions();
        }

        // Sorted here because the stored file order need not match LastMessageTime.
        _sessions = _sessions.OrderByDescending(s => s.LastMessageTime).ToList();
        Notify();
    }

    /// <summary>
    /// Opens a saved chat: messages are read fresh from disk and tool context is restored from the
    /// session record, unless Talk mode is on.
    /// </summary>
    public void SelectChat(string id)
    {
        // Runs first so a reply still pending for the previous chat cannot be appended to the chat
        // opened here.
        InvalidateInFlightReplies();
        CurrentChatId = id;
        // Null when the id is not in the list. The chat then opens with no tool name and both tool
        // contexts cleared.
        var session = _sessions.FirstOrDefault(s => s.Id == id);
        Messages = LoadMessages(id);
        IsLoading = false;
        Error = null;
        // In Talk mode even a tool session opens as a plain Talk chat, because its tool name and
        // contexts are not restored.
        if (TalkWithAiMode)
        {
            CurrentToolDisplayName = null;
            ClearDebateContext();
            ClearGenericToolContext();
        }
        else
        {
            var toolId = session?.ToolId;
            // Example: a session whose ToolId is a key of AppConstants.ToolApiNames shows that
            // key's display name, while an empty or unknown id gives null.
            CurrentToolDisplayName = toolId is { Length: > 0 }
                && AppConstants.ToolApiNames.TryGetValue(toolId, out var name) ? name : null;
            RestoreDebateContext(session);
            RestoreGenericToolContext(session);
        }
        RecallGuru.OnChatSelected(this);
        Notify();
    }

    /// <summary>
    /// Starts a new chat, either plain (null) or for a tool route id. It resets images, contexts
    /// and errors and decides whether the chat is written to disk right away.
    /// </summary>
    public void NewChat(string? toolId = null)
    {
        InvalidateInFlightReplies();
        // The millisecond timestamp becomes both the chat id and its message file name.
        CurrentChatId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        Messages = new List<ChatMessage>();
        CurrentToolDisplayName = toolId is { Length: > 0 }
            && AppConstants.ToolApiNames.TryGetValue(toolId, out var n) ? n : null;
        TalkWithAiMode = false;
        ClearDebateContext();
        ClearGenericToolContext();
        LandscapeReferenceImages = false;
        ReferenceImageUrls = Array.Empty<string>();
        ClearStickyReferenceImages();
        Error = null;
        // Plain chats and Recall Guru wait for the first user message before being written. Any
        // other tool chat is stored immediately.
        _delayPersistUntilFirstUserMessage = toolId is null or "recall_guru";
        // A Recall Guru chat keeps the Recall Guru state, while any other new chat clears it under
        // the new id.
        if (toolId != "recall_guru")
            RecallGuru.Clear(CurrentChatId);
        if (!_delayPersistUntilFirstUserMessage)
        {
            // Written only when persistence is not deferred. The session gets the title "New Chat"
            // and an empty message file.
            UpsertSession(CurrentChatId, "New Chat", toolId);
            PersistMessages(CurrentChatId, Messages);
        }
        // The fixed greeting is added after the persistence step, so a plain chat keeps no file
        // until its first user message.
        if (toolId is null)
            EnsureFixedChatGreeting();
        Notify();
    }

    /// <summary>
    /// Unlike NewChat, it writes no session and adds no greeting (StartTalkGreetingAsync does
    /// that), and it turns both landscape toggles back on.
    /// </summary>
    public void NewTalkChat()
    {
        InvalidateInFlightReplies();
        CurrentChatId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        Messages = new List<ChatMessage>();
        CurrentToolDisplayName = null;
        TalkWithAiMode = true;
        RecallGuru.Clear(CurrentChatId);
        ClearDebateContext();
        ClearGenericToolContext();
        LandscapeReferenceImages = false;
        LandscapeImagesEnabled = true;
        LandscapeChatPanelEnabled = true;
        ReferenceImageUrls = Array.Empty<string>();
        ClearStickyReferenceImages();
        Error = null;
        _delayPersistUntilFirstUserMessage = true;
        Notify();
    }

    /// <summary>Adds and speaks the Talk greeting for a new conversation; replays the last greeting when forced.</summary>
    public async Task StartTalkGreetingAsync(bool forceSpeak = false, CancellationToken ct = default)
    {
        // Opens a Talk chat if none is open yet.
        if (CurrentChatId is null)
            NewTalkChat();

        ChatMessage greeting;
        // Any assistant message counts as an existing greeting.
        if (!Messages.Any(m => m.Role == "assistant"))
        {
            greeting = TalkWithAiResponses.GreetingMessage(
                "Hey — good to see you. What's on your mind today?");
            greeting.Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            greeting.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Messages.Add(greeting);
            // The greeting is stored at once. The title is the greeting text capped at 48
            // characters: this 49-character greeting loses its final question mark. A Talk chat
            // with only this greeting and no tool id is pruned on the next LoadSessions.
            _delayPersistUntilFirstUserMessage = false;
            UpsertSession(CurrentChatId!, greeting.Content, null);
            PersistMessages(CurrentChatId!, Messages);
            Notify();
        }
        else if (!forceSpeak)
        {
            return;
        }
        else
        {
            // When forced, it replays the most recent assistant message, which is a later reply
            // rather than the greeting once the chat has gone on.
            greeting = Messages.Last(m => m.Role == "assistant");
        }

        await AppServices.Speech.SpeakTalkMessageAsync(greeting, ct);
    }

    public void DeleteChat(string id)
    {
        // Pending replies are cancelled only when the open chat is the one being deleted.
        if (string.Equals(CurrentChatId, id, StringComparison.Ordinal))
            InvalidateInFlightReplies();

        _sessions.RemoveAll(s => s.Id == id);
        SaveSessions();
        // A failed file delete is ignored once the session entry is gone.
        try { File.Delete(MessagesPath(id)); } catch { }

        if (CurrentChatId == id)
        {
            CurrentChatId = null;
            Messages = new List<ChatMessage>();
            // Replaces the deleted chat with a fresh plain chat. NewChat(null) defers persistence,
            // so no empty session is written.
            NewChat(null);
        }
        else
        {
            Notify();
        }
    }

    /// <summary>
    /// Sends one user turn. Empty input is ignored, Recall Guru gets the first chance to handle it,
    /// then the user message is added and committed and the reply is fetched behind _sendGate.
    /// Exceptions from encoding or waiting on the gate reach the caller, while failures after that
    /// are shown through Error.
    /// </summary>
    public async Task SendMessageAsync(
        string text,
        string? imagePath = null,
        string? filePath = null,
        Dictionary<string, string>? extraParams = null,
        CancellationToken ct = default)
    {
        // text must be non-null; it is trimmed once and the trimmed form is used from here on.
        var trimmed = text.Trim();
        // Example: whitespace-only text with no image or file returns before any state changes.
        if (string.IsNullOrEmpty(trimmed) && string.IsNullOrWhiteSpace(imagePath) && string.IsNullOrWhiteSpace(filePath))
            return;

        // Starts a chat of the current kind if none is open.
        if (CurrentChatId is null)
        {
            if (TalkWithAiMode)
                NewTalkChat();
            else
                NewChat(null);
        }

        // Recall Guru is recognised by its active flag or by its display name. Attachments are
        // rejected before any message is added.
        if ((RecallGuru.IsActive || CurrentToolDisplayName == "Recall Guru")
            && (!string.IsNullOrWhiteSpace(imagePath) || !string.IsNullOrWhiteSpace(filePath)))
        {
            Error = "Recall Guru works with text only. Please type or paste your text.";
            Notify();
            return;
        }

        // When Recall Guru handles the text, it does so without the send gate or the loading flag
        // managed here.
        if ((RecallGuru.IsActive || CurrentToolDisplayName == "Recall Guru")
            && await RecallGuru.TryHandleUserMessageAsync(this, trimmed, ct))
        {
            return;
        }

        if (TalkWithAiMode)
            await AppServices.Speech.StopAssistantPlaybackAsync();

        // Example: empty text with an image gives "📷 Image", empty text with only a file gives "📎
        // File", and otherwise the trimmed text is used. The result is both the bubble text and
        // the session title hint.
        var sessionTitle = string.IsNullOrEmpty(trimmed)
            ? (!string.IsNullOrWhiteSpace(imagePath) ? "📷 Image" : "📎 File")
            : trimmed;
        var chatId = CurrentChatId!;
        // The debate score is computed from the messages before this turn is added, plus the new
        // text.
        var debateMeter = IsDebateMasterActive()
            ? DebateMeterHelper.Compute(Messages, trimmed, TalkWithAiMode)
            : null;

        Messages.Add(new ChatMessage
        {
            Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            Role = "user",
            Content = sessionTitle,
            LocalImagePath = string.IsNullOrWhiteSpace(imagePath) ? null : imagePath.Trim(),
            LocalFilePath = string.IsNullOrWhiteSpace(filePath) ? null : filePath.Trim(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            DebateScore = debateMeter?.Score,
            DebateScoreLabel = debateMeter?.Label
        });
        IsLoading = true;
        Error = null;
        Notify();

        // Commits the session and messages before the request, so a chat that was waiting for its
        // first user message is saved even if the reply fails.
        if (HasUserContent(Messages))
            CommitSessionFromMessages(chatId, sessionTitle);
        // Captures the generation, chat id and user message id. FetchAssistantReplyAsync stores a
        // reply only while all three still match.
        var replyContext = new ReplyRequestContext
        {
            Generation = Volatile.Read(ref _replyGeneration),
            ChatId = chatId,
            UserMessageId = Messages[^1].Id
        };

        // stage starts as SESSION, caller values override it, and the merges that follow run in
        // this order and can overwrite again. For example, a Career Launch chat gets START or
        // INTERVIEW_COMPLETE from MergeGenericToolSessionParams.
        var parameters = new Dictionary<string, string> { ["stage"] = "SESSION" };
        if (extraParams is not null)
        {
            foreach (var kv in extraParams)
                parameters[kv.Key] = kv.Value;
        }
        ApplyTalkWithAiParam(parameters, trimmed);
        MergeDebateSessionParams(parameters);
        MergeGenericToolSessionParams(parameters);
        MergeConversationSummaryParam(parameters);
        MergeChatLoggingParams(parameters);

        // Tells the prompt builder that an attachment came with this turn even when the text is
        // empty.
        var hasAttachment = !string.IsNullOrWhiteSpace(imagePath) || !string.IsNullOrWhiteSpace(filePath);
        try
        {
            // Encoding and the gate wait sit inside this try, so if either throws, including on
            // cancellation, the loading flag is cleared before the exception is rethrown.
            var encoded = await ChatApiMediaAttachments.EncodeForApiAsync(imagePath, filePath, ct);
            if (!string.IsNullOrWhiteSpace(encoded))
                parameters["images"] = encoded;

            await _sendGate.WaitAsync(ct);
        }
        catch
        {
            // Loading is cleared only for a request that is still valid, so a newer request's
            // loading state is left alone.
            if (IsReplyContextValid(replyContext))
            {
                IsLoading = false;
                Notify();
            }
            throw;
        }
        try
        {
            // With no text, the placeholder title stands in as the user text for the prompt.
            await FetchAssistantReplyAsync(
                string.IsNullOrEmpty(trimmed) ? sessionTitle : trimmed,
                imagePath,
                filePath,
                parameters,
                replyContext,
                ct,
                sessionTitle,
                hasAttachment);
        }
        finally
        {
            // The gate is released on every path, including exceptions from the fetch.
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Snapshot that IsReplyContextValid and IsReplyStillCurrent compare against the live state.
    /// </summary>
    private readonly struct ReplyRequestContext
    {
        public int Generation { get; init; }
        public string? ChatId { get; init; }
        public string? UserMessageId { get; init; }
    }

    /// <summary>
    /// Requests the assistant reply for the last user message, builds it in Talk or plain form,
    /// stores it and any tool-specific records, saves the chat and clears loading. It checks after
    /// each await whether the reply still belongs to the open chat and is still wanted.
    /// </summary>
    private async Task FetchAssistantReplyAsync(
        string userText,
        string? imagePath,
        string? filePath,
        Dictionary<string, string>? extraParams,
        ReplyRequestContext replyContext,
        CancellationToken ct,
        string? sessionTitle = null,
        bool hasAttachment = false)
    {
        // Nothing is requested when no chat is open.
        if (CurrentChatId is null)
            return;

        // Saving uses the chat id captured with the request. The currency checks make sure it
        // still equals CurrentChatId.
        var chatId = replyContext.ChatId!;
        var trimmed = userText.Trim();
        IsLoading = true;
        Error = null;
        Notify();

        // EditMessageAsync passes null, which gives a fresh SESSION dictionary. The merges below
        // run again on the send path's dictionary as well.
        var parameters = extraParams ?? new Dictionary<string, string> { ["stage"] = "SESSION" };
        if (!parameters.ContainsKey("stage"))
            parameters["stage"] = "SESSION";
        ApplyTalkWithAiParam(parameters, trimmed);

        // The conversational pipeline is used in Talk mode, or when the caller's parameters
        // already hold talk_with_ai.
        var useConversationalPipeline = TalkWithAiMode
            || parameters.ContainsKey("talk_with_ai");

        MergeDebateSessionParams(parameters);
        MergeGenericToolSessionParams(parameters);
        MergeConversationSummaryParam(parameters);

        // Attachments are encoded here only if SendMessageAsync has not already done so. On the
        // edit path both paths are null.
        if (!parameters.ContainsKey("images"))
        {
            var encoded = await ChatApiMediaAttachments.EncodeForApiAsync(imagePath, filePath, ct);
            if (!string.IsNullOrWhiteSpace(encoded))
                parameters["images"] = encoded;
        }

        // prior is every message except the newest user turn, and is used to tell whether an
        // assistant turn existed before this request.
        var prior = Messages.Count > 0
            ? Messages.Take(Messages.Count - 1).ToList()
            : new List<ChatMessage>();
        var hadAssistantBeforeRequest = prior.Any(m => m.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase));
        // The prompt is built from the full list, including the new user turn.
        var apiKeyword = ChatApiPromptBuilder.Build(Messages, trimmed, useConversationalPipeline, hasAttachment);

        try
        {
            // IsReplyStillCurrent also requires the user message to still be last, so an edit,
            // delete or chat switch during any await drops this reply.
            if (!IsReplyStillCurrent(replyContext))
                return;
            var res = await PostChatWithRetryAsync(apiKeyword, parameters, ct);
            if (!IsReplyStillCurrent(replyContext))
                return;
            var reply = await MaybeRetryBeMyReplyAsync(res.ResponseText, trimmed, parameters, ct);
            if (!IsReplyStillCurrent(replyContext))
                return;
            // An empty reply with an error code, or a reply that reads as a failure, is turned
            // into an exception that the catch below maps to Error.
            if (string.IsNullOrEmpty(reply) && !string.IsNullOrEmpty(res.Error))
                throw new InvalidOperationException(ApiErrorMessages.FromResponse(res));

            if (StudyApiResponses.IsFailureText(reply))
                throw new InvalidOperationException(ApiErrorMessages.FromResponse(res));
            // The greeting trim is told whether this is the first assistant turn of the chat.
            reply = ChatApiPromptBuilder.TrimRedundantGreeting(reply ?? "", !hadAssistantBeforeRequest);
            // During a Career Launch interview, except at its completing stage, the reply is cut
            // to a single interview turn.
            if (ShouldTrimMockInterviewTurn(parameters))
                reply = TalkWithAiResponses.TrimToSingleMockInterviewTurn(reply);

            var imageUrls = await ResolveAssistantImageUrlsAsync(res, trimmed, ct);
            if (!IsReplyStillCurrent(replyContext))
                return;

            ChatMessage assistantMessage;
            if (useConversationalPipeline)
            {
                // The bubble falls back from the cleaned text to normalized.DisplayText and then
                // to "No response." when each is blank.
                var normalized = TalkWithAiResponses.ToolConversationFromRaw(reply, trimmed);
                var bubble = TalkWithAiResponses.SanitizeAssistantBubbleText(
                    TalkWithAiResponses.PickTalkBubbleText(normalized, reply));
                if (ShouldTrimMockInterviewTurn(parameters))
                    bubble = TalkWithAiResponses.TrimToSingleMockInterviewTurn(bubble);
                if (string.IsNullOrWhiteSpace(bubble))
                    bubble = normalized.DisplayText.Length > 0 ? normalized.DisplayText : "No response.";

                var spokenSsml = normalized.SpokenSsml;
                var spokenDisplay = normalized.SpokenDisplayText;
                // When the mock-interview trim applies, SSML is dropped and the spoken text is
                // trimmed, so speech matches the shortened bubble.
                if (ShouldTrimMockInterviewTurn(parameters))
                {
                    spokenDisplay = TalkWithAiResponses.TrimToSingleMockInterviewTurn(spokenDisplay ?? bubble);
                    spokenSsml = null;
                }

                // The id is one millisecond ahead of now, so it cannot equal a user message id
                // created in the same millisecond. Reply checks find messages by id.
                assistantMessage = new ChatMessage
                {
                    Id = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1).ToString(),
                    Role = "assistant",
                    Content = bubble,
                    TalkSpokenSsml = spokenSsml,
                    TalkSpokenDisplayText = spokenDisplay,
                    ImageUrls = imageUrls,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                TalkWithAiResponses.EnsureSpeakableTalkFields(assistantMessage);
            }
            else
            {
                // Plain chat shows cleaned display text, or "No response." when that is blank.
                var display = TalkWithAiResponses.PlainChatBotDisplayText(reply);
                assistantMessage = new ChatMessage
                {
                    Id = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1).ToString(),
                    Role = "assistant",
                    Content = string.IsNullOrWhiteSpace(display) ? "No response." : display,
                    ImageUrls = imageUrls,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
            }

            // Last check before any state changes, since the image step awaited.
            if (!IsReplyStillCurrent(replyContext))
                return;

            Messages.Add(assistantMessage);
            // INTERVIEW_COMPLETE is set by MergeGenericToolSessionParams once ten or more answers
            // follow the candidate name.
            if (string.Equals(
                    parameters.GetValueOrDefault("stage"),
                    "INTERVIEW_COMPLETE",
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(ResolveGenericToolRouteId(), "career_launch", StringComparison.OrdinalIgnoreCase))
            {
                // Uses whichever of the raw reply and the bubble text is longer, so trimming for
                // display does not shorten the stored feedback.
                var feedbackRaw = reply.Length > assistantMessage.Content.Length ? reply : assistantMessage.Content;
                var parsed = InterviewFeedbackParser.Parse(feedbackRaw);
                // Missing context falls back to "Role", "Mixed" and an empty candidate name.
                InterviewSessionsStore.Save(
                    CareerLaunchRole ?? ToolSessionTopic ?? "Role",
                    CareerLaunchInterviewType ?? "Mixed",
                    CareerLaunchCandidateName ?? "",
                    parsed.ClarityPercent,
                    parsed.ConfidencePercent,
                    parsed.TechnicalPercent,
                    parsed.CommunicationPercent,
                    feedbackRaw);
                PendingInterviewFeedback = new InterviewFeedbackPayload
                {
                    Role = CareerLaunchRole ?? ToolSessionTopic ?? "Interview",
                    InterviewType = CareerLaunchInterviewType ?? "Mixed",
                    FeedbackMarkdown = feedbackRaw
                };
                InterviewFeedbackReady = true;
            }
            // Replies are saved only above a length threshold: 80 characters for Write&Check and
            // Researcher, 60 for Supervisor. A 70-character reply is therefore stored for
            // Supervisor but not for Researcher.
            if (IsWriteCheckActive() && assistantMessage.Content.Length > 80)
            {
                WriteCheckResultsStore.Save(
                    ToolSessionTopic ?? "Writing task",
                    WriteCheckTaskType ?? "essay",
                    WriteCheckCitationStyle,
                    assistantMessage.Content);
                ToolHistoryStore.SaveWriteCheckTask(ToolSessionTopic ?? "Writing task");
            }
            if (IsResearcherActive() && assistantMessage.Content.Length > 80)
            {
                ResearcherSessionsStore.Save(
                    parameters.GetValueOrDefault("research_question", ToolSessionTopic ?? ""),
                    parameters.GetValueOrDefault("research_field", ""),
                    parameters.GetValueOrDefault("research_depth", "Survey"),
                    assistantMessage.Content);
            }
            if (IsSupervisorActive() && assistantMessage.Content.Length > 60)
            {
                SupervisorSubmissionsStore.Save(
                    ToolSessionTopic ?? "Task",
                    parameters.GetValueOrDefault("rubric", ""),
                    assistantMessage.Content);
            }
            // The session title becomes the user's text. The tool id and the debate and tool
            // fields are kept from the existing record, because UpsertSession keeps stored values
            // for null arguments.
            var title = sessionTitle ?? trimmed;
            UpsertSession(chatId, title, _sessions.FirstOrDefault(s => s.Id == chatId)?.ToolId);
            PersistMessages(chatId, Messages);
            // The summary refresh runs without being awaited and without the request's token, so
            // the reply finishes first.
            _ = MaybeRefreshConversationMemoryAsync(chatId, CancellationToken.None);

            // Loading is cleared before speech starts, so the UI updates while the reply is being
            // spoken.
            if (IsReplyContextValid(replyContext))
            {
                IsLoading = false;
                Notify();
            }

            if (TalkWithAiMode && assistantMessage.Content.Length > 0 && IsReplyContextValid(replyContext))
            {
                // Speech is started and not awaited.
                _ = UnityTalkSpeechCoordinator.SpeakAssistantAsync(assistantMessage);
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only for a request that is still valid. A request made stale by a
            // chat switch fails silently.
            if (IsReplyContextValid(replyContext))
                Error = ApiErrorMessages.FromException(ex);
        }
        finally
        {
            if (IsReplyContextValid(replyContext))
            {
                IsLoading = false;
                Notify();
            }
        }
    }

    /// <summary>Retries transient API failures (wake, connectivity) before showing an error.</summary>
    private async Task<ApiResponse> PostChatWithRetryAsync(string apiKeyword, Dictionary<string, string> parameters, CancellationToken ct)
    {
        // Makes up to three POST attempts, waiting 400 ms before the second and 800 ms before the
        // third. It returns at once on a terminal error code or on a usable answer, and otherwise
        // returns the last response.
        ApiResponse? last = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(400 * attempt, ct);

            // Each attempt gets a copy with fresh logging fields, so the caller's dictionary is
            // not changed.
            var attemptParams = new Dictionary<string, string>(parameters);
            MergeChatLoggingParams(attemptParams);
            var r = await _api.PostAsync(new ApiRequest
            {
                Keyword = apiKeyword,
                Tool = ResolveApiToolName() ?? "Normal Tool",
                Params = attemptParams
            }, ct);
            last = r;

            // Terminal codes end the loop at once, whether they arrive in Error or in FailReason.
            if (IsTerminalChatError(r.Error) || IsTerminalChatError(r.FailReason))
                return r;

            // A response counts as usable when it has no error or has some text, and neither text
            // nor error is an internal code or failure text. Example: empty text with a
            // non-terminal error is retried.
            if (string.IsNullOrWhiteSpace(r.Error) || !string.IsNullOrWhiteSpace(r.ResponseText))
            {
                if (!ApiErrorMessages.IsInternalCode(r.ResponseText)
                    && !ApiErrorMessages.IsInternalCode(r.Error)
                    && !StudyApiResponses.IsFailureText(r.ResponseText))
                {
                    return r;
                }
            }
        }

        return last ?? new ApiResponse();
    }

    /// <summary>
    /// Compares the trimmed, lower-cased code with a fixed set. Blank or null codes are never
    /// terminal, and " Rate_Limit " matches.
    /// </summary>
    private static bool IsTerminalChatError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;
        return code.Trim().ToLowerInvariant() is
            "chat_failed"
            or "token_quota"
            or "groq_busy"
            or "forbidden"
            or "groq_error"
            or "rate_limit"
            or "groq_rate_limit"
            or "auth_required"
            or "email_not_verified"
            or "quota_exceeded"
            or "message_required";
    }

    /// <summary>
    /// Opens a new chat for a tool and fetches its first assistant message from the start payload.
    /// It retries once when the first answer is a generic greeting or a StagePro lecture dump. The
    /// result replaces Messages only if the same chat is still open.
    /// </summary>
    public async Task StartToolSessionAsync(
        string toolRouteId,
        Dictionary<string, string> payload,
        CancellationToken ct = default)
    {
        // Unknown route ids use the route id itself as the tool name.
        var toolName = AppConstants.ToolApiNames.GetValueOrDefault(toolRouteId, toolRouteId);
        // NewChat sets Talk mode off, so the current value is saved here and put back afterwards.
        var talkMode = TalkWithAiMode;
        NewChat(toolRouteId);
        TalkWithAiMode = talkMode;
        // Unlike the send path, this request is tied only to the chat id, so later writes happen
        // only while this chat is still open.
        var toolChatId = CurrentChatId;
        CurrentToolDisplayName = toolName;
        // Persistence is turned on even for Recall Guru, so the tool chat is stored once its first
        // message arrives.
        _delayPersistUntilFirstUserMessage = false;
        IsLoading = true;
        Error = null;
        Notify();

        // Defaults for the start request. Every payload key then overwrites them.
        var parameters = new Dictionary<string, string>
        {
            ["stage"] = "START",
            ["topic"] = payload.GetValueOrDefault("topic", ""),
            ["model"] = payload.GetValueOrDefault("model", "Zensanex AI"),
            ["selected_steps"] = payload.GetValueOrDefault("selected_steps", "")
        };
        foreach (var kv in payload)
            parameters[kv.Key] = kv.Value;
        if (TalkWithAiMode)
            parameters["talk_with_ai"] = "1";
        // NewChat has just cleared the debate fields, so for a debate start the topic, side and
        // model sent come from the payload copied above.
        MergeDebateSessionParams(parameters);
        if (toolRouteId == "debate_master")
        {
            DebateTopic = payload.GetValueOrDefault("topic", "");
            DebateSide = payload.GetValueOrDefault("side", "");
            DebateModel = payload.GetValueOrDefault("model", "Zensanex AI");
        }
        else if (toolRouteId == "write_check")
        {
            // Write&Check takes its topic from the payload's "topic", or from "title" when "topic"
            // is absent.
            ToolSessionTopic = payload.GetValueOrDefault("topic", payload.GetValueOrDefault("title", ""));
            ToolSessionModel = payload.GetValueOrDefault("model", "Zensanex AI");
            WriteCheckTaskType = payload.GetValueOrDefault("task_type", "essay");
            WriteCheckCitationStyle = payload.GetValueOrDefault("citation_style", "");
        }
        else if (toolRouteId == "researcher")
        {
            ToolSessionTopic = payload.GetValueOrDefault("topic", payload.GetValueOrDefault("research_question", ""));
            ToolSessionModel = payload.GetValueOrDefault("model", "Zensanex AI");
            ResearchDepth = payload.GetValueOrDefault("research_depth", "Survey");
        }
        else if (UsesGenericToolSessionParams(toolRouteId))
        {
            ToolSessionTopic = payload.GetValueOrDefault("topic", "");
            ToolSessionModel = payload.GetValueOrDefault("model", "Zensanex AI");
            ToolSelectedSteps = payload.GetValueOrDefault("selected_steps", "");
            if (toolRouteId == "researcher")
                ResearchDepth = payload.GetValueOrDefault("research_depth", "Survey");
            if (toolRouteId == "career_launch")
            {
                CareerLaunchRole = payload.GetValueOrDefault("role", ToolSessionTopic);
                CareerLaunchResumeSummary = payload.GetValueOrDefault("resume_summary", "");
                CareerLaunchInterviewType = payload.GetValueOrDefault("interview_type", "Mixed");
                var launchCandidate = payload.GetValueOrDefault("candidate_name", "");
                // A launch name is kept only if LooksLikeCandidateName accepts it. Example: a
                // two-letter name passes, while "1" or text containing "?" gives null.
                CareerLaunchCandidateName = LooksLikeCandidateName(launchCandidate)
                    ? launchCandidate.Trim()
                    : null;
            }

            if (toolRouteId == "stagepro")
            {
                StageProScenario = payload.GetValueOrDefault("scenario", "");
                StageProAiRole = payload.GetValueOrDefault("ai_role", "");
                StageProDuration = payload.GetValueOrDefault("duration", "");
            }

            if (toolRouteId == "teachers")
                TeachersLessonPlan = payload.GetValueOrDefault("lesson_plan", "");
        }
        // For Career Launch this may reset stage and interview_q. Example: with no candidate name
        // it sends START and question 1.
        MergeGenericToolSessionParams(parameters);
        MergeChatLoggingParams(parameters);

        var keyword = BuildToolStartKeyword(toolRouteId, toolName, payload, DebateTopic);
        // Titles follow the pattern "Tool: topic" for the listed routes. depression_control_buddy
        // is always "Mental Wellness", and any other route uses the tool name.
        var sessionTitle = toolRouteId switch
        {
            "debate_master" when !string.IsNullOrWhiteSpace(DebateTopic) => $"Debate Master: {DebateTopic}",
            "be_my" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Be My: {ToolSessionTopic}",
            "confidence_booster" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Confidence Booster: {ToolSessionTopic}",
            "personality_development" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Personality Development: {ToolSessionTopic}",
            "researcher" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Researcher: {ToolSessionTopic}",
            "supervisor" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Supervisor: {ToolSessionTopic}",
            "teachers" when !string.IsNullOrWhiteSpace(ToolSessionTopic) => $"Teachers: {ToolSessionTopic}",
            "depression_control_buddy" => "Mental Wellness",
            _ => toolName
        };

        try
        {
            // A single POST with no retry loop, made outside the send gate.
            var res = await _api.PostAsync(new ApiRequest
            {
                Keyword = keyword,
                Tool = toolName,
                Params = parameters
            }, ct);

            var reply = res.ResponseText ?? "";
            // A generic greeting triggers one retry with a stricter keyword. The retry is kept
            // only if it returned text.
            if (GenericToolSessionHelper.IsGenericGreetingText(reply))
            {
                var strictKeyword = string.Equals(toolName, "Be My", StringComparison.OrdinalIgnoreCase)
                    ? GenericToolSessionHelper.BeMyStrictStartKeyword(ToolSessionTopic ?? "")
                    : string.Equals(toolName, "StagePro", StringComparison.OrdinalIgnoreCase)
                        ? GenericToolSessionHelper.StageProStrictStartKeyword(
                            StageProScenario ?? "",
                            ToolSessionTopic ?? payload.GetValueOrDefault("topic", ""),
                            StageProAiRole ?? "",
                            StageProDuration ?? "")
                        : ToolSessionApiHelper.NoGreetingStartKeyword(
                            toolName,
                            ToolSessionTopic ?? payload.GetValueOrDefault("topic", ""));
                var retry = await _api.PostAsync(new ApiRequest
                {
                    Keyword = strictKeyword,
                    Tool = toolName,
                    Params = parameters
                }, ct);
                if (!string.IsNullOrWhiteSpace(retry.ResponseText))
                {
                    res = retry;
                    reply = retry.ResponseText!;
                }
            }

            // A StagePro reply that reads as a lecture gets one strict retry. The retry is kept
            // only if it has text and is not a lecture itself.
            if (string.Equals(toolName, "StagePro", StringComparison.OrdinalIgnoreCase)
                && GenericToolSessionHelper.IsStageProLectureDump(reply))
            {
                var retry = await _api.PostAsync(new ApiRequest
                {
                    Keyword = GenericToolSessionHelper.StageProStrictStartKeyword(
                        StageProScenario ?? "",
                        ToolSessionTopic ?? payload.GetValueOrDefault("topic", ""),
                        StageProAiRole ?? "",
                        StageProDuration ?? ""),
                    Tool = toolName,
                    Params = parameters
                }, ct);
                if (!string.IsNullOrWhiteSpace(retry.ResponseText)
                    && !GenericToolSessionHelper.IsStageProLectureDump(retry.ResponseText))
                {
                    res = retry;
                    reply = retry.ResponseText!;
                }
            }

            // At stage START the Be My retry is built without the original keyword.
            reply = await MaybeRetryBeMyReplyAsync(reply, keyword, parameters, ct);
            if (ShouldTrimMockInterviewTurn(parameters))
                reply = TalkWithAiResponses.TrimToSingleMockInterviewTurn(reply);

            ChatMessage assistantMessage;
            // An empty reply in Talk mode takes the plain branch below, which shows the error text
            // or the fallback line.
            if (TalkWithAiMode && !string.IsNullOrEmpty(reply))
            {
                var normalized = TalkWithAiResponses.ToolConversationFromRaw(reply, null);
                var bubble = TalkWithAiResponses.SanitizeAssistantBubbleText(
                    TalkWithAiResponses.PickTalkBubbleText(normalized, reply));
                if (ShouldTrimMockInterviewTurn(parameters))
                    bubble = TalkWithAiResponses.TrimToSingleMockInterviewTurn(bubble);
                if (string.IsNullOrWhiteSpace(bubble))
                {
                    // Fallback order: normalized display text, then a message built from the
                    // response error, then a fixed retry prompt.
                    bubble = normalized.DisplayText.Length > 0 ? normalized.DisplayText
                        : !string.IsNullOrWhiteSpace(res.Error) ? ApiErrorMessages.FromResponse(res)
                        : "Could not start this session. Please try again.";
                }

                var spokenSsml = normalized.SpokenSsml;
                var spokenDisplay = normalized.SpokenDisplayText;
                if (ShouldTrimMockInterviewTurn(parameters))
                {
                    spokenDisplay = TalkWithAiResponses.TrimToSingleMockInterviewTurn(spokenDisplay ?? bubble);
                    spokenSsml = null;
                }

                assistantMessage = new ChatMessage
                {
                    Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    Role = "assistant",
                    Content = bubble,
                    TalkSpokenSsml = spokenSsml,
                    TalkSpokenDisplayText = spokenDisplay,
                    ImageUrls = PipelineImageUrls(res),
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                TalkWithAiResponses.EnsureSpeakableTalkFields(assistantMessage);
            }
            else
            {
                var display = string.IsNullOrEmpty(reply)
                    ? ""
                    : TalkWithAiResponses.PlainChatBotDisplayText(reply);
                if (string.IsNullOrWhiteSpace(display))
                {
                    display = !string.IsNullOrWhiteSpace(res.Error?.Trim())
                        ? ApiErrorMessages.FromResponse(res)
                        : "Could not start this session. Please try again.";
                }

                assistantMessage = new ChatMessage
                {
                    Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    Role = "assistant",
                    Content = display,
                    ImageUrls = PipelineImageUrls(res),
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
            }

            // Drops the result if another chat was opened while waiting.
            if (!string.Equals(CurrentChatId, toolChatId, StringComparison.Ordinal))
                return;
            // The tool chat starts with just this message, replacing whatever list was open.
            Messages = new List<ChatMessage> { assistantMessage };
            // The full debate and tool context is written into the session record, so SelectChat
            // can restore it later.
            UpsertSession(
                CurrentChatId!,
                sessionTitle,
                toolRouteId,
                DebateTopic,
                DebateSide,
                DebateModel,
                ToolSessionTopic,
                ToolSessionModel,
                ToolSelectedSteps);
            PersistMessages(CurrentChatId!, Messages);
            if (toolRouteId == "researcher" && assistantMessage.Content.Length > 80)
            {
                ResearcherSessionsStore.Save(
                    payload.GetValueOrDefault("research_question", ToolSessionTopic ?? ""),
                    payload.GetValueOrDefault("research_field", ""),
                    payload.GetValueOrDefault("research_depth", "Survey"),
                    assistantMessage.Content);
            }

            // Speech is queued rather than spoken immediately.
            if (TalkWithAiMode && assistantMessage.Content.Length > 0)
                UnityTalkSpeechCoordinator.QueuePendingSpeech(assistantMessage);

        }
        catch (Exception ex)
        {
            if (string.Equals(CurrentChatId, toolChatId, StringComparison.Ordinal))
                Error = ApiErrorMessages.FromException(ex);
        }
        finally
        {
            if (string.Equals(CurrentChatId, toolChatId, StringComparison.Ordinal))
            {
                IsLoading = false;
                Notify();
            }
        }
    }

    /// <summary>Cancels an in-flight /chat reply after a tool switch/reset so it cannot land in the new session.</summary>
    public void CancelPendingReplies() => InvalidateInFlightReplies();

    /// <summary>Raises a state refresh for external callers.</summary>
    public void NotifyPublic() => Notify();

    internal void SetToolDisplayName(string name)
    {
        CurrentToolDisplayName = name;
        Notify();
    }

    internal void SetLoadingState(bool loading)
    {
        IsLoading = loading;
        Notify();
    }

    /// <summary>
    /// Blank input clears the error, and anything else is passed through
    /// ApiErrorMessages.FromRawError.
    /// </summary>
    internal void SetErrorMessage(string? error)
    {
        Error = string.IsNullOrWhiteSpace(error)
            ? null
            : ApiErrorMessages.FromRawError(error);
        Notify();
    }

    /// <summary>
    /// Appends an assistant bubble without saving it and returns its index. The index stays valid
    /// until the list is edited or replaced, and callers save through PersistCurrentMessages.
    /// </summary>
    public int AddAssistantBubble(string content)
    {
        var msg = new ChatMessage
        {
            Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            Role = "assistant",
            Content = content,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        Messages.Add(msg);
        Notify();
        return Messages.Count - 1;
    }

    /// <summary>
    /// Appends a user bubble without saving it.
    /// </summary>
    public void AddUserBubble(string content)
    {
        Messages.Add(new ChatMessage
        {
            Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            Role = "user",
            Content = content,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        Notify();
    }

    public void PersistCurrentMessages()
    {
        if (CurrentChatId is not null)
            PersistMessages(CurrentChatId, Messages);
    }

    /// <summary>
    /// Always tags the session as recall_guru. Both writes are skipped while persistence is
    /// deferred and no user message exists.
    /// </summary>
    public void CommitCurrentSession(string title)
    {
        if (CurrentChatId is not null)
            UpsertSession(CurrentChatId, title, "recall_guru");
        PersistCurrentMessages();
    }

    /// <summary>Persists the shared Recall Guru session after the first meaningful exchange.</summary>
    public void EnsureRecallGuruSessionCommitted()
    {
        if (CurrentChatId is null || !HasUserContent(Messages))
            return;

        _delayPersistUntilFirstUserMessage = false;
        UpsertSession(CurrentChatId, "Recall Guru", "recall_guru");
    }

    /// <summary>
    /// Opening greeting uses one reusable Recall Guru session when the latest session never got a user message.
    /// </summary>
    public bool TrySelectReusableRecallGuruSession()
    {
        // Picks the newest recall_guru session that has an assistant message but no user content.
        // Each candidate's file is read from disk until one matches.
        var candidate = _sessions
            .Where(s => string.Equals(s.ToolId, "recall_guru", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.LastMessageTime)
            .FirstOrDefault(s => IsGreetingOnlyRecallGuruSession(s.Id));

        if (candidate is null)
            return false;

        SelectChat(candidate.Id);
        return true;
    }

    /// <summary>
    /// Reads the chat's file. It returns true only when no user message has content and at least
    /// one assistant message exists, so an empty file gives false.
    /// </summary>
    private static bool IsGreetingOnlyRecallGuruSession(string chatId)
    {
        var messages = LoadMessages(chatId);
        if (!HasUserContent(messages))
            return messages.Any(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
        return false;
    }

    /// <summary>
    /// Returns the index of the most recent non-user message whose text matches the passage, or -1.
    /// </summary>
    public int FindLastAssistantMessageIndex(string passage)
    {
        // Matches the trimmed passage exactly and case-sensitively. Any role other than user is
        // accepted.
        var key = passage.Trim();
        for (var i = Messages.Count - 1; i >= 0; i--)
        {
            if (string.Equals(Messages[i].Role, "user", StringComparison.OrdinalIgnoreCase))
                continue;
            if (Messages[i].Content.Trim() != key)
                continue;
            return i;
        }

        return -1;
    }

    public void ClearError()
    {
        Error = null;
        Notify();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The save still follows the deferred-persistence rule.
    /// </summary>
    public void DeleteMessage(int index)
    {
        if (index < 0 || index >= Messages.Count)
            return;

        Messages.RemoveAt(index);
        if (CurrentChatId is not null)
            PersistMessages(CurrentChatId, Messages);
        Notify();
    }

    /// <summary>
    /// Rewrites a user message and asks again. Later messages are removed, attachments are dropped,
    /// and the reply is fetched behind the send gate. Non-user messages and blank text are ignored.
    /// </summary>
    public async Task EditMessageAsync(int index, string newText, CancellationToken ct = default)
    {
        if (index < 0 || index >= Messages.Count)
            return;

        var message = Messages[index];
        if (!string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))
            return;

        var trimmed = newText.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return;

        if (TalkWithAiMode)
            await AppServices.Speech.StopAssistantPlaybackAsync();

        message.Content = trimmed;
        message.LocalImagePath = null;
        message.LocalFilePath = null;

        // Example: with five messages, editing index 2 removes indexes 4 and 3, leaving three
        // messages with the edited one last.
        while (Messages.Count > index + 1)
            Messages.RemoveAt(Messages.Count - 1);

        if (CurrentChatId is not null)
            PersistMessages(CurrentChatId, Messages);
        Notify();

        // Captured after truncation, so the edited message is the last user turn that
        // IsReplyStillCurrent expects.
        var replyContext = new ReplyRequestContext
        {
            Generation = Volatile.Read(ref _replyGeneration),
            ChatId = CurrentChatId,
            UserMessageId = message.Id
        };

        await _sendGate.WaitAsync(ct);
        try
        {
            // Null parameters make FetchAssistantReplyAsync start from stage SESSION and run all
            // merges itself.
            await FetchAssistantReplyAsync(trimmed, null, null, null, replyContext, ct);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Each Is...Active check matches either the display name or the stored session tool id, so it
    /// also works when only one of them is known.
    /// </summary>
    public bool IsDebateMasterActive() =>
        string.Equals(CurrentToolDisplayName, "Debate Master", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "debate_master", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts both spellings of the Write&amp;Check display name.
    /// </summary>
    public bool IsWriteCheckActive() =>
        string.Equals(CurrentToolDisplayName, "WriteCheck", StringComparison.OrdinalIgnoreCase)
        || string.Equals(CurrentToolDisplayName, "Write&Check", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "write_check", StringComparison.OrdinalIgnoreCase);

    public bool IsConfidenceBoosterActive() =>
        string.Equals(CurrentToolDisplayName, "Confidence Booster", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "confidence_booster", StringComparison.OrdinalIgnoreCase);

    public bool IsResearcherActive() =>
        string.Equals(CurrentToolDisplayName, "Researcher", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "researcher", StringComparison.OrdinalIgnoreCase);

    public bool IsSupervisorActive() =>
        string.Equals(CurrentToolDisplayName, "Supervisor", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "supervisor", StringComparison.OrdinalIgnoreCase);

    public bool IsHabitCraftActive() =>
        string.Equals(CurrentToolDisplayName, "Habit Craft", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "habit_craft", StringComparison.OrdinalIgnoreCase);

    public bool IsSchedulerActive() =>
        string.Equals(CurrentToolDisplayName, "Scheduler", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "scheduler", StringComparison.OrdinalIgnoreCase);

    public string? LastAssistantContent =>
        Messages.LastOrDefault(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))?.Content;

    /// <summary>
    /// The last assistant text, but only while Write&amp;Check is active.
    /// </summary>
    public string? LastWriteCheckAnalysis =>
        IsWriteCheckActive()
            ? Messages
                .LastOrDefault(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                ?.Content
            : null;

    public bool IsMentalWellnessActive() =>
        string.Equals(CurrentToolDisplayName, "Mental Wellness", StringComparison.OrdinalIgnoreCase)
        || string.Equals(GetCurrentSessionToolId(), "depression_control_buddy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The side defaults to "For" when none is stored, and the round label is computed from
    /// Messages.
    /// </summary>
    public string? DebateHeaderSubtitle =>
        IsDebateMasterActive() && !string.IsNullOrWhiteSpace(DebateTopic)
            ? $"{DebateTopic} · {DebateSide ?? "For"} · {DebateRoundTracker.RoundLabel(Messages)}"
            : null;

    /// <summary>
    /// Reading this property can fill ToolSessionTopic, ToolSessionModel and ToolSelectedSteps from
    /// the stored session through EnsureGenericToolContextLoaded.
    /// </summary>
    public string? GenericToolHeaderSubtitle
    {
        get
        {
            if (!GenericToolSessionHelper.UsesGenericToolSessionParams(ResolveGenericToolRouteId()))
                return null;

            EnsureGenericToolContextLoaded();
            return !string.IsNullOrWhiteSpace(ToolSessionTopic) ? ToolSessionTopic : null;
        }
    }

    public bool IsBeMyActive() =>
        string.Equals(CurrentToolDisplayName, "Be My", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ResolveGenericToolRouteId(), "be_my", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the first non-null subtitle: debate, then generic tool, then the fixed Mental Wellness
    /// line.
    /// </summary>
    public string? ToolHeaderSubtitle =>
        DebateHeaderSubtitle
        ?? GenericToolHeaderSubtitle
        ?? (IsMentalWellnessActive()
            ? "Calm • Hope • Breathe"
            : null);

    private string? GetCurrentSessionToolId() =>
        CurrentChatId is null
            ? null
            : _sessions.FirstOrDefault(s => s.Id == CurrentChatId)?.ToolId;

    private void ClearDebateContext()
    {
        DebateTopic = null;
        DebateSide = null;
        DebateModel = null;
    }

    /// <summary>
    /// Also clears the sticky header images, because they belong to the tool topic being cleared.
    /// </summary>
    private void ClearGenericToolContext()
    {
        ToolSessionTopic = null;
        ToolSessionModel = null;
        ToolSelectedSteps = null;
        CareerLaunchRole = null;
        CareerLaunchResumeSummary = null;
        CareerLaunchInterviewType = null;
        CareerLaunchCandidateName = null;
        StageProScenario = null;
        StageProAiRole = null;
        StageProDuration = null;
        ResearchDepth = null;

        ClearStickyReferenceImages();
    }

    public void ClearInterviewFeedback()
    {
        InterviewFeedbackReady = false;
        PendingInterviewFeedback = null;
    }

    public bool IsCareerLaunchInterviewActive() =>
        string.Equals(ResolveGenericToolRouteId(), "career_launch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming applies throughout a Career Launch interview except at the completing stage, whose
    /// long feedback is kept whole.
    /// </summary>
    private bool ShouldTrimMockInterviewTurn(Dictionary<string, string>? parameters) =>
        IsCareerLaunchInterviewActive()
        && !string.Equals(parameters?.GetValueOrDefault("stage"), "INTERVIEW_COMPLETE", StringComparison.OrdinalIgnoreCase);

    public bool IsStageProActive() =>
        string.Equals(ResolveGenericToolRouteId(), "stagepro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True if any tool name, topic or scenario is set, or any of the route checks match.
    /// </summary>
    public bool HasActiveToolSession() =>
        !string.IsNullOrWhiteSpace(CurrentToolDisplayName)
        || !string.IsNullOrWhiteSpace(ToolSessionTopic)
        || !string.IsNullOrWhiteSpace(DebateTopic)
        || !string.IsNullOrWhiteSpace(StageProScenario)
        || IsDebateMasterActive()
        || IsStageProActive()
        || IsCareerLaunchInterviewActive();

    /// <summary>
    /// Builds navigation data for the active tool. The route id comes from the session record, or
    /// otherwise from a reverse lookup of the display name.
    /// </summary>
    public bool TryGetActiveToolUnityNav(out ToolUnityNav? nav)
    {
        nav = null;
        if (!HasActiveToolSession())
            return false;

        var routeId = GetCurrentSessionToolId();
        if (string.IsNullOrWhiteSpace(routeId) && !string.IsNullOrWhiteSpace(CurrentToolDisplayName))
        {
            // The first map entry whose value matches the display name (ignoring case) supplies
            // the route id.
            foreach (var kv in AppConstants.ToolApiNames)
            {
                if (string.Equals(kv.Value, CurrentToolDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    routeId = kv.Key;
                    break;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(routeId))
            return false;

        // The model falls back from the tool model to the debate model, then to "Syvarel AI",
        // before normalisation.
        var model = !string.IsNullOrWhiteSpace(ToolSessionModel)
            ? ToolSessionModel!
            : !string.IsNullOrWhiteSpace(DebateModel)
                ? DebateModel!
                : "Syvarel AI";
        // UnityMode is a fixed string. The topic falls back from the tool topic to the debate
        // topic, the StagePro scenario, the display name, and finally empty.
        nav = new ToolUnityNav
        {
            ToolRouteId = routeId,
            UnityMode = "syvarel",
            Model = TalkModeHelper.NormalizeTalkModel(model),
            Topic = ToolSessionTopic ?? DebateTopic ?? StageProScenario ?? CurrentToolDisplayName ?? ""
        };
        return true;
    }

    private static bool UsesGenericToolSessionParams(string? toolRouteId) =>
        GenericToolSessionHelper.UsesGenericToolSessionParams(toolRouteId);

    private string? ResolveGenericToolRouteId() =>
        GenericToolSessionHelper.ResolveRouteId(GetCurrentSessionToolId(), CurrentToolDisplayName);

    private string? ResolveApiToolName() =>
        GenericToolSessionHelper.ResolveApiToolName(ResolveGenericToolRouteId(), CurrentToolDisplayName);

    /// <summary>
    /// Passes the current values by ref so the helper can fill gaps from the session record, then
    /// writes back whatever it returns.
    /// </summary>
    private void EnsureGenericToolContextLoaded()
    {
        var topic = ToolSessionTopic;
        var model = ToolSessionModel;
        var steps = ToolSelectedSteps;
        var session = CurrentChatId is null ? null : _sessions.FirstOrDefault(s => s.Id == CurrentChatId);
        GenericToolSessionHelper.HydrateTopicFromSession(session, ref topic, ref model, ref steps);

        ToolSessionTopic = topic;
        ToolSessionModel = model;
        ToolSelectedSteps = steps;
    }

    /// <summary>
    /// Non-generic or missing sessions clear all generic context. Otherwise the stored values are
    /// loaded and then completed by the helper.
    /// </summary>
    private void RestoreGenericToolContext(ChatSession? session)
    {
        if (session is null || !UsesGenericToolSessionParams(session.ToolId))
        {
            ClearGenericToolContext();
            return;
        }

        var topic = session.ToolSessionTopic;
        var model = session.ToolSessionModel;
        var steps = session.ToolSelectedSteps;
        GenericToolSessionHelper.HydrateTopicFromSession(session, ref topic, ref model, ref steps);

        ToolSessionTopic = topic;
        ToolSessionModel = model;
        ToolSelectedSteps = steps;
    }

    /// <summary>
    /// Adds generic tool fields for routes that use them. For Career Launch it also works out the
    /// interview stage and question number from the user turns so far. It then sets or removes side
    /// and selected_steps depending on the stage.
    /// </summary>
    private void MergeGenericToolSessionParams(Dictionary<string, string> parameters)
    {
        EnsureGenericToolContextLoaded();
        var routeId = ResolveGenericToolRouteId();
        if (!UsesGenericToolSessionParams(routeId))
            return;

        if (!string.IsNullOrWhiteSpace(ToolSessionTopic))
            parameters["topic"] = ToolSessionTopic!;
        // The model is always sent, using the default model name when none is stored.
        parameters["model"] = string.IsNullOrWhiteSpace(ToolSessionModel) ? "Zensanex AI" : ToolSessionModel!;

        if (string.Equals(routeId, "career_launch", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(CareerLaunchRole))
                parameters["role"] = CareerLaunchRole!;
            if (!string.IsNullOrWhiteSpace(CareerLaunchResumeSummary))
                parameters["resume_summary"] = CareerLaunchResumeSummary!;
            if (!string.IsNullOrWhiteSpace(CareerLaunchInterviewType))
                parameters["interview_type"] = CareerLaunchInterviewType!;

            // All non-empty user texts in order, including the turn just added.
            var userTurns = Messages
                .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
                .Select(m => (m.Content ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();

            string? extractedName = null;
            if (!string.IsNullOrWhiteSpace(CareerLaunchCandidateName)
                && LooksLikeCandidateName(CareerLaunchCandidateName))
            {
                extractedName = CareerLaunchCandidateName.Trim();
            }

            var nameTurnIndex = -1;
            // Only the first name-like user turn is looked at. With a launch name it is an answer,
            // not a name turn, unless it is that name itself (a name taken from a turn earlier in
            // this chat is kept as the known name).
            for (var i = 0; i < userTurns.Count; i++)
            {
                if (!LooksLikeCandidateName(userTurns[i]))
                    continue;
                if (extractedName is not null && userTurns[i] != extractedName)
                    break;
                nameTurnIndex = i;
                extractedName = userTurns[i];
                break;
            }

            if (!string.IsNullOrWhiteSpace(extractedName))
            {
                parameters["candidate_name"] = extractedName;
                CareerLaunchCandidateName = extractedName;
            }

            // Two flags cover three cases: a provided name with no name turn counts every answer,
            // a name turn counts only answers after it, and no name at all means the name is still
            // being asked for.
            var usedProvidedNameFromFresh = !string.IsNullOrWhiteSpace(extractedName) && nameTurnIndex < 0;
            var awaitingCandidateName = nameTurnIndex < 0 && !usedProvidedNameFromFresh;
            if (awaitingCandidateName)
            {
                // Still waiting for a name: the request is sent as START with question 1.
                parameters["stage"] = "START";
                parameters["interview_q"] = "1";
            }
            else
            {
                // Example: turns [name, an answer, "ok", another answer] give nameTurnIndex 0.
                // "ok" is not an answer, so the count is 2 and the next question is 3.
                var countAfterName = usedProvidedNameFromFresh
                    ? userTurns.Count(LooksLikeInterviewAnswer)
                    : userTurns.Skip(nameTurnIndex + 1).Count(LooksLikeInterviewAnswer);
                // Ten or more answers close the interview with stage INTERVIEW_COMPLETE and
                // question 10.
                if (countAfterName >= 10)
                {
                    parameters["stage"] = "INTERVIEW_COMPLETE";
                    parameters["interview_q"] = "10";
                }
                else
                {
                    parameters["stage"] = "SESSION";
                    // The question number is kept between 1 and 10: 0 answers ask question 1 and 9
                    // answers ask question 10.
                    var nextQ = Math.Clamp(countAfterName + 1, 1, 10);
                    parameters["interview_q"] = nextQ.ToString();
                }
            }

            // The role stands in as topic when no topic was set.
            if (!parameters.ContainsKey("topic") && !string.IsNullOrWhiteSpace(CareerLaunchRole))
                parameters["topic"] = CareerLaunchRole!;
        }

        if (string.Equals(routeId, "stagepro", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(StageProScenario))
                parameters["scenario"] = StageProScenario!;
            if (!string.IsNullOrWhiteSpace(StageProAiRole))
                parameters["ai_role"] = StageProAiRole!;
            if (!string.IsNullOrWhiteSpace(StageProDuration))
                parameters["duration"] = StageProDuration!;
        }

        if (string.Equals(routeId, "teachers", StringComparison.OrdinalIgnoreCase))
        {
            // Keeps a caller-supplied teachers_mode and otherwise uses demo_lesson.
            parameters["teachers_mode"] = parameters.GetValueOrDefault("teachers_mode", "demo_lesson");
            if (!string.IsNullOrWhiteSpace(TeachersLessonPlan))
                parameters["lesson_plan"] = TeachersLessonPlan!;
        }

        // In a session stage, side is emptied and selected_steps removed. Any other stage sends
        // the selected steps, or an empty string when there are none.
        if (ToolSessionApiHelper.IsSessionStage(parameters))
        {
            parameters["side"] = "";
            parameters.Remove("selected_steps");
        }
        else
        {
            parameters["selected_steps"] = ToolSelectedSteps ?? "";
        }
    }

    private static bool LooksLikeCandidateName(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length is < 2 or > 80)
            return false;
        if (t.Contains('?', StringComparison.Ordinal))
            return false;
        if (!t.Any(char.IsLetter))
            return false;
        if (t.Count(char.IsLetter) < 2)
            return false;
        return true;
    }

    /// <summary>
    /// An answer needs at least two characters including a letter or digit and must not be a filler
    /// reply. "42" counts, "Yes" and "..." do not.
    /// </summary>
    private static bool LooksLikeInterviewAnswer(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length < 2)
            return false;
        if (!t.Any(char.IsLetterOrDigit))
            return false;
        var lower = t.ToLowerInvariant();
        if (lower is "ok" or "okay" or "yes" or "no" or "idk" or "k" or "." or ".." or "...")
            return false;
        return true;
    }

    /// <summary>
    /// Only debate_master sessions restore debate fields, and every other session clears them.
    /// </summary>
    private void RestoreDebateContext(ChatSession? session)
    {
        if (session is null || !string.Equals(session.ToolId, "debate_master", StringComparison.OrdinalIgnoreCase))
        {
            ClearDebateContext();
            return;
        }

        DebateTopic = session.DebateTopic;
        DebateSide = session.DebateSide;
        DebateModel = session.DebateModel;
    }

    /// <summary>
    /// Only non-blank debate values are written, so blank ones leave earlier parameter values in
    /// place.
    /// </summary>
    private void MergeDebateSessionParams(Dictionary<string, string> parameters)
    {
        if (!IsDebateMasterActive())
            return;

        if (!string.IsNullOrWhiteSpace(DebateTopic))
            parameters["topic"] = DebateTopic!;
        if (!string.IsNullOrWhiteSpace(DebateSide))
            parameters["side"] = DebateSide!;
        if (!string.IsNullOrWhiteSpace(DebateModel))
            parameters["model"] = DebateModel!;
    }

    /// <summary>
    /// The title is added only when a session record exists, and a deferred chat has none yet.
    /// </summary>
    private void MergeChatLoggingParams(Dictionary<string, string> parameters)
    {
        if (string.IsNullOrWhiteSpace(CurrentChatId))
            return;

        parameters["chat_session_id"] = CurrentChatId;
        var session = _sessions.FirstOrDefault(s => s.Id == CurrentChatId);
        if (!string.IsNullOrWhiteSpace(session?.Title))
            parameters["chat_title"] = session.Title;
    }

    /// <summary>
    /// The stored summary is trimmed and capped at 500 characters. Example: a 620-character summary
    /// sends its first 500.
    /// </summary>
    private void MergeConversationSummaryParam(Dictionary<string, string> parameters)
    {
        if (string.IsNullOrWhiteSpace(CurrentChatId))
            return;

        var summary = _sessions.FirstOrDefault(s => s.Id == CurrentChatId)?.ConversationSummary?.Trim();
        if (string.IsNullOrWhiteSpace(summary))
            return;

        parameters["conversation_summary"] = summary.Length <= 500 ? summary : summary[..500];
    }

    /// <summary>
    /// Refreshes the stored conversation summary when ConversationMemory says it is due. The result
    /// is kept only if it is non-blank and the same chat is still open, and the covered count is
    /// taken from the snapshot.
    /// </summary>
    private async Task MaybeRefreshConversationMemoryAsync(string chatId, CancellationToken ct)
    {
        var session = _sessions.FirstOrDefault(s => s.Id == chatId);
        if (session is null)
            return;

        var toolLabel = CurrentToolDisplayName ?? session.ToolId;
        var talkMode = TalkWithAiMode;
        if (!ConversationMemory.ShouldRefresh(Messages, session.SummaryCoveredAssistantCount, toolLabel, talkMode))
            return;

        var previousSummary = session.ConversationSummary;
        // Snapshot taken before the await. Turns added during the refresh are not counted as
        // covered, so a later refresh includes them.
        var snapshot = Messages.ToList();
        var result = await ConversationMemory.RefreshSummaryAsync(previousSummary, snapshot, CurrentChatId, ct);
        if (string.IsNullOrWhiteSpace(result))
            return;

        if (!string.Equals(CurrentChatId, chatId, StringComparison.Ordinal))
            return;

        // The session is looked up again, since the list may have been rebuilt while awaiting.
        session = _sessions.FirstOrDefault(s => s.Id == chatId);
        if (session is null)
            return;

        session.ConversationSummary = result;
        session.SummaryCoveredAssistantCount = ConversationMemory.CountAssistantTurns(snapshot);
        SaveSessions();
    }

    /// <summary>
    /// Maps a route id to its opening keyword. Named routes are matched first,
    /// UsesHiDotStartKeyword decides only for the rest, and the final fallback is "/start" plus the
    /// payload topic. Example: logic_booster gives "/puzzle", and an unlisted route with topic
    /// "chess" that the helper rejects gives "/start chess".
    /// </summary>
    private static string BuildToolStartKeyword(
        string toolRouteId,
        string toolName,
        Dictionary<string, string> payload,
        string? debateTopic) => toolRouteId switch
        {
            "recall_guru" => "/passage --short",
            "debate_master" => !string.IsNullOrWhiteSpace(debateTopic) ? $"/open {debateTopic}" : "/open",
            "depression_control_buddy" => "/listen",
            "confidence_booster" => BuildConfidenceBoosterStartKeyword(payload),
            "personality_development" => BuildPersonalityDevelopmentStartKeyword(payload),
            "be_my" => GenericToolSessionHelper.BeMyStartKeyword(payload.GetValueOrDefault("topic", "")),
            "write_check" => BuildWriteCheckStartKeyword(payload),
            "researcher" => ToolSessionApiHelper.BuildResearcherStartKeyword(
                payload.GetValueOrDefault("topic", ""),
                payload.GetValueOrDefault("research_question", ""),
                payload.GetValueOrDefault("research_field", ""),
                payload.GetValueOrDefault("research_depth", "Survey")),
            "habit_craft" or "supervisor" or "scheduler" => "/start",
            "logic_booster" => "/puzzle",
            "career_launch" => BuildCareerLaunchStartKeyword(payload),
            "stagepro" => GenericToolSessionHelper.StageProStartKeyword(
                payload.GetValueOrDefault("scenario", ""),
                payload.GetValueOrDefault("topic", ""),
                payload.GetValueOrDefault("ai_role", ""),
                payload.GetValueOrDefault("duration", "")),
            _ when GenericToolSessionHelper.UsesHiDotStartKeyword(toolRouteId, toolName) => "/start",
            _ => !string.IsNullOrWhiteSpace(payload.GetValueOrDefault("topic", ""))
                ? $"/start {payload["topic"]}"
                : "/start"
        };

    /// <summary>
    /// A trimmed draft is preferred over the topic and capped at 600 characters. Example: a
    /// 900-character draft sends "/review " plus its first 600 characters.
    /// </summary>
    private static string BuildWriteCheckStartKeyword(Dictionary<string, string> payload)
    {
        var draft = payload.GetValueOrDefault("draft", "").Trim();
        if (draft.Length > 0)
        {
            var review = draft.Length > 600 ? draft[..600] : draft;
            return "/review " + review;
        }

        var topic = payload.GetValueOrDefault("topic", "").Trim();
        return topic.Length > 0 ? "/review " + topic : "/review";
    }

    /// <summary>
    /// Ladder mode applies only when ladder_mode is exactly "1". A blank topic becomes "general
    /// confidence".
    /// </summary>
    private static string BuildConfidenceBoosterStartKeyword(Dictionary<string, string> payload)
    {
        var topic = payload.GetValueOrDefault("topic", "").Trim();
        if (string.IsNullOrWhiteSpace(topic))
            topic = "general confidence";

        return payload.GetValueOrDefault("ladder_mode") == "1"
            ? $"/ladder {topic}"
            : $"/coach {topic}";
    }

    /// <summary>
    /// A PROGRESS_REVIEW stage (any case) gives /reflect, and anything else gives /coach. Example:
    /// an empty payload yields "/coach personality growth (focus: personality growth)".
    /// </summary>
    private static string BuildPersonalityDevelopmentStartKeyword(Dictionary<string, string> payload)
    {
        var topic = payload.GetValueOrDefault("topic", "").Trim();
        if (string.IsNullOrWhiteSpace(topic))
            topic = "personality growth";

        var focusArea = payload.GetValueOrDefault("focus_area", topic).Trim();
        if (string.IsNullOrWhiteSpace(focusArea))
            focusArea = topic;

        var stage = payload.GetValueOrDefault("stage", "START").Trim();
        if (string.Equals(stage, "PROGRESS_REVIEW", StringComparison.OrdinalIgnoreCase))
            return $"/reflect {topic} (focus: {focusArea})";

        return $"/coach {topic} (focus: {focusArea})";
    }

    /// <summary>
    /// The role is preferred over the topic. A valid candidate name gives "/q", and otherwise
    /// "/interview", in line with MergeGenericToolSessionParams treating a provided name as already
    /// known.
    /// </summary>
    private static string BuildCareerLaunchStartKeyword(Dictionary<string, string> payload)
    {
        var topic = payload.GetValueOrDefault("role", payload.GetValueOrDefault("topic", "")).Trim();
        if (string.IsNullOrWhiteSpace(topic))
            topic = "this role";

        var candidate = payload.GetValueOrDefault("candidate_name", "").Trim();
        return LooksLikeCandidateName(candidate)
            ? $"/q {topic}"
            : $"/interview {topic}";
    }

    /// <summary>
    /// Only for an active Be My session with an out-of-character reply: one retry, keeping the
    /// original text if the retry comes back blank.
    /// </summary>
    private async Task<string> MaybeRetryBeMyReplyAsync(
        string? reply,
        string keyword,
        Dictionary<string, string> parameters,
        CancellationToken ct)
    {
        var text = reply ?? "";
        if (!IsBeMyActive())
            return text;

        if (!GenericToolSessionHelper.IsBeMyOutOfCharacterText(text, ToolSessionTopic))
            return text;

        var retryKeyword = GenericToolSessionHelper.BeMyInCharacterRetryKeyword(
            ToolSessionTopic ?? "",
            parameters.GetValueOrDefault("stage") == "START" ? null : keyword);
        var retry = await _api.PostAsync(new ApiRequest
        {
            Keyword = retryKeyword,
            Tool = "Be My",
            Params = parameters
        }, ct);
        return string.IsNullOrWhiteSpace(retry.ResponseText) ? text : retry.ResponseText!;
    }

    /// <summary>
    /// Image lists are synced before the event fires. Calls from a thread without dispatcher access
    /// are queued to the main window's dispatcher, and with no window the event is raised directly.
    /// </summary>
    private void Notify()
    {
        SyncReferenceImagesFromMessages();
        var dq = App.MainWindowInstance?.DispatcherQueue;
        if (dq is not null && !dq.HasThreadAccess)
        {
            dq.TryEnqueue(() => StateChanged?.Invoke());
            return;
        }

        StateChanged?.Invoke();
    }

    /// <summary>
    /// Invalidates any in-flight reply and clears the loading flag, so a reply still pending
    /// cannot land in a newly started session.
    /// </summary>
    private void InvalidateInFlightReplies()
    {
        // Incremented even when nothing is loading, so every context captured before this call
        // fails IsReplyContextValid.
        Interlocked.Increment(ref _replyGeneration);
        if (!IsLoading)
            return;

        IsLoading = false;
        Notify();
    }

    /// <summary>
    /// Only adds talk_with_ai and never removes a value a caller already set.
    /// </summary>
    private void ApplyTalkWithAiParam(Dictionary<string, string> parameters, string userText)
    {
        if (TalkWithAiMode)
            parameters["talk_with_ai"] = "1";
    }

    /// <summary>
    /// Adds the fixed plain-chat greeting only to an empty, non-Talk chat.
    /// </summary>
    private void EnsureFixedChatGreeting()
    {
        if (Messages.Count > 0 || TalkWithAiMode)
            return;

        Messages.Add(new ChatMessage
        {
            Id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            Role = "assistant",
            Content = "Hi there ✨\nI'm here and ready to help.\nWhat would you like to explore today?",
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Stricter than IsReplyContextValid, because the user message must also still be the last one.
    /// It guards storing a reply, while the looser check guards clearing loading and setting errors
    /// after the reply is added.
    /// </summary>
    private bool IsReplyStillCurrent(ReplyRequestContext context)
    {
        if (!IsReplyContextValid(context))
            return false;

        var last = Messages.LastOrDefault();
        return last is not null
            && string.Equals(last.Id, context.UserMessageId, StringComparison.Ordinal)
            && last.Role.Equals("user", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Valid when the generation and chat id match and the request's user message still exists in
    /// Messages as a user turn.
    /// </summary>
    private bool IsReplyContextValid(ReplyRequestContext context)
    {
        if (context.Generation != Volatile.Read(ref _replyGeneration))
            return false;
        if (!string.Equals(CurrentChatId, context.ChatId, StringComparison.Ordinal))
            return false;

        return Messages.Any(m =>
            string.Equals(m.Id, context.UserMessageId, StringComparison.Ordinal)
            && m.Role.Equals("user", StringComparison.OrdinalIgnoreCase));
    }

    // ── Persistence ──────────────────────────────────────────────────────────

    private void UpsertSession(
        string id,
        string title,
        string? toolId,
        string? debateTopic = null,
        string? debateSide = null,
        string? debateModel = null,
        string? toolTopic = null,
        string? toolModel = null,
        string? toolSelectedSteps = null)
    {
        // Skipped while persistence is deferred and no user message has content.
        if (_delayPersistUntilFirstUserMessage && !HasUserContent(Messages))
            return;

        var existing = _sessions.FirstOrDefault(s => s.Id == id);
        // The record is rebuilt each time. Null arguments keep the stored values, so this method
        // cannot clear a stored field back to null. Titles are cut to 48 characters, and the
        // summary fields are always carried over.
        var session = new ChatSession
        {
            Id = id,
            Title = title.Length > 48 ? title[..48] : title,
            LastMessageTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ToolId = toolId ?? existing?.ToolId,
            DebateTopic = debateTopic ?? existing?.DebateTopic,
            DebateSide = debateSide ?? existing?.DebateSide,
            DebateModel = debateModel ?? existing?.DebateModel,
            ToolSessionTopic = toolTopic ?? existing?.ToolSessionTopic,
            ToolSessionModel = toolModel ?? existing?.ToolSessionModel,
            ToolSelectedSteps = toolSelectedSteps ?? existing?.ToolSelectedSteps,
            ConversationSummary = existing?.ConversationSummary,
            SummaryCoveredAssistantCount = existing?.SummaryCoveredAssistantCount ?? 0
        };

        // Moves the session to the front, keeping the list newest first.
        _sessions.RemoveAll(s => s.Id == id);
        _sessions.Insert(0, session);
        SaveSessions();
    }

    /// <summary>
    /// Turns off deferred persistence once a user message exists, then writes the session with a
    /// tool-aware title and saves the messages. Example: an active debate on "school uniforms" gets
    /// the title "Debate Master: school uniforms".
    /// </summary>
    private void CommitSessionFromMessages(string chatId, string titleHint)
    {
        if (_delayPersistUntilFirstUserMessage && HasUserContent(Messages))
            _delayPersistUntilFirstUserMessage = false;

        if (!HasUserContent(Messages))
            return;

        var toolId = _sessions.FirstOrDefault(s => s.Id == chatId)?.ToolId;
        var sessionTitle = IsDebateMasterActive() && !string.IsNullOrWhiteSpace(DebateTopic)
            ? $"Debate Master: {DebateTopic}"
            : IsMentalWellnessActive()
                ? "Mental Wellness"
                : UsesGenericToolSessionParams(ResolveGenericToolRouteId())
                  && !string.IsNullOrWhiteSpace(ToolSessionTopic)
                  && !string.IsNullOrWhiteSpace(CurrentToolDisplayName)
                    ? $"{CurrentToolDisplayName}: {ToolSessionTopic}"
                    : titleHint;
        UpsertSession(
            chatId,
            sessionTitle,
            toolId,
            DebateTopic,
            DebateSide,
            DebateModel,
            ToolSessionTopic,
            ToolSessionModel,
            ToolSelectedSteps);
        PersistMessages(chatId, Messages);
    }

    private void PersistMessages(string chatId, List<ChatMessage> messages)
    {
        if (_delayPersistUntilFirstUserMessage && !HasUserContent(messages))
            return;

        SaveMessages(chatId, messages);
    }

    /// <summary>
    /// A user message counts if it has text, an image path or a file path.
    /// </summary>
    private static bool HasUserContent(IEnumerable<ChatMessage> messages) =>
        messages.Any(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                          && (!string.IsNullOrWhiteSpace(m.Content)
                              || !string.IsNullOrWhiteSpace(m.LocalImagePath)
                              || !string.IsNullOrWhiteSpace(m.LocalFilePath)));

    public List<ChatMessage> GetMessages(string chatId) => LoadMessages(chatId);

    /// <summary>
    /// Chats with user content are kept. Recall Guru chats without it are dropped, and other tool
    /// chats are kept if an assistant message has text. Plain chats with no user content are
    /// dropped.
    /// </summary>
    private bool IsPersistableSession(string chatId)
    {
        var messages = LoadMessages(chatId);
        if (HasUserContent(messages))
            return true;

        var session = _sessions.FirstOrDefault(s => s.Id == chatId);
        if (string.Equals(session?.ToolId, "recall_guru", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(session?.ToolId))
            return messages.Any(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                                     && !string.IsNullOrWhiteSpace(m.Content));

        return false;
    }

    /// <summary>
    /// Rewrites the whole list. Write errors are ignored, so the file can lag behind the list held
    /// in memory.
    /// </summary>
    private void SaveSessions()
    {
        try
        {
            var path = Path.Combine(_storageDir, "sessions.json");
            File.WriteAllText(path, JsonSerializer.Serialize(_sessions));
        }
        catch { }
    }

    /// <summary>
    /// Builds the same folder as _storageDir, computed statically so static helpers can use it. The
    /// chat id becomes the file name.
    /// </summary>
    private static string MessagesPath(string chatId) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLio", "chats", chatId + ".json");

    private static List<ChatMessage> LoadMessages(string chatId) =>
        JsonFile.ReadList<ChatMessage>(MessagesPath(chatId));

    /// <summary>
    /// Overwrites the chat's file with the full list. Write errors are ignored.
    /// </summary>
    private static void SaveMessages(string chatId, List<ChatMessage> messages)
    {
        try
        {
            var path = MessagesPath(chatId);
            File.WriteAllText(path, JsonSerializer.Serialize(messages));
        }
        catch { }
    }

    /// <summary>
    /// Locks header images to the first gallery of each topic/tool session. Follow-up
    /// replies that return zero API images still show the re-injected cached photos.
    /// </summary>
    private string? StickyTopicKey()
    {
        // No key without an active tool session and a display name, which turns sticky images off.
        if (!HasActiveToolSession())
            return null;

        var tool = CurrentToolDisplayName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(tool))
            return null;

        var topic = (ToolSessionTopic ?? DebateTopic ?? "").Trim() ?? "";
        var scenario = StageProScenario?.Trim() ?? "";
        var role = StageProAiRole?.Trim() ?? "";

        // Example: StagePro with scenario "Pitch", empty topic and role "Investor" gives
        // "StagePro::Pitch|Investor". A tool with no topic gives "Tool::session".
        if (string.Equals(tool, "StagePro", StringComparison.OrdinalIgnoreCase))
            topic = string.Join("|", new[] { scenario, topic, role }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (string.IsNullOrWhiteSpace(topic))
            topic = "session";
        return tool + "::" + topic;
    }

    /// <summary>Images attached to the assistant turn.</summary>
    private List<string> PipelineImageUrls(ApiResponse res)
    {
        // Returns nothing when images are off, for Career Launch, and for StagePro sessions whose
        // role mentions Audience or whose scenario mentions GD.
        if (!LandscapeReferenceImages)
            return new List<string>();

        if (string.Equals(CurrentToolDisplayName, "Career Launch", StringComparison.OrdinalIgnoreCase))
            return new List<string>();

        if (string.Equals(CurrentToolDisplayName, "StagePro", StringComparison.OrdinalIgnoreCase)
            && ((StageProAiRole?.Contains("Audience", StringComparison.OrdinalIgnoreCase) ?? false)
                || (StageProScenario?.Contains("GD", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            return new List<string>();
        }

        // Filters the response's preferred URLs, allowing relative API paths.
        var current = ChatMessageImages.FilterDisplayable(res.PreferredImageUrls, allowRelativeApiPath: true).ToList();
        var topicKey = StickyTopicKey();
        // Without a topic key the sticky cache is cleared and this reply's own images are used.
        if (topicKey is null)
        {
            _stickyReferenceImageUrls = new List<string>();
            _stickyReferenceTopicKey = null;
            return current;
        }

        if (!string.Equals(_stickyReferenceTopicKey, topicKey, StringComparison.Ordinal))
        {
            _stickyReferenceTopicKey = topicKey;
            _stickyReferenceImageUrls = new List<string>();
        }

        // The first non-empty batch for a key becomes sticky and is returned for every later reply
        // of that topic, even when newer images arrive.
        if (current.Count > 0 && _stickyReferenceImageUrls.Count == 0)
            _stickyReferenceImageUrls = current;

        if (_stickyReferenceImageUrls.Count > 0)
            return _stickyReferenceImageUrls;

        return current;
    }

    private Task<List<string>> ResolveAssistantImageUrlsAsync(
        ApiResponse res,
        string userText,
        CancellationToken ct)
    {
        // Completes synchronously with the pipeline result.
        return Task.FromResult(PipelineImageUrls(res));
    }

    /// <summary>
    /// Sets ReferenceImageUrls for the header. Tool topics use the sticky set, rebuilt from the
    /// first assistant message with images when it is empty, and other chats use the latest
    /// assistant message with images. Both are capped at six candidates.
    /// </summary>
    private void SyncReferenceImagesFromMessages()
    {
        if (!LandscapeReferenceImages)
        {
            ReferenceImageUrls = Array.Empty<string>();
            return;
        }

        var topicKey = StickyTopicKey();
        if (topicKey is not null)
        {
            if (!string.Equals(_stickyReferenceTopicKey, topicKey, StringComparison.Ordinal))
            {
                _stickyReferenceTopicKey = topicKey;
                _stickyReferenceImageUrls = new List<string>();
            }

            if (_stickyReferenceImageUrls.Count == 0)
            {
                var firstImages = Messages.FirstOrDefault(m => m.Role == "assistant" && m.ImageUrls.Count > 0);
                if (firstImages is not null)
                {
                    _stickyReferenceImageUrls = ChatMessageImages
                        .FilterDisplayableCandidates(firstImages.ImageUrls, 6, allowRelativeApiPath: true)
                        .ToList();
                }
            }

            // With images turned off the header is emptied but the sticky list is kept, so turning
            // images back on restores it.
            ReferenceImageUrls = !LandscapeImagesEnabled || _stickyReferenceImageUrls.Count == 0
                ? new List<string>()
                : _stickyReferenceImageUrls;
            return;
        }

        // Without a topic key the newest assistant message with images supplies the header.
        var lastWithImages = Messages.LastOrDefault(m => m.Role == "assistant" && m.ImageUrls.Count > 0);
        ReferenceImageUrls = lastWithImages is not null && LandscapeImagesEnabled
            ? ChatMessageImages.FilterDisplayableCandidates(lastWithImages.ImageUrls, 6, allowRelativeApiPath: true)
            : Array.Empty<string>();
    }

    /// <summary>
    /// Empties the sticky list and its key, so the next topic starts with a fresh gallery.
    /// </summary>
    private void ClearStickyReferenceImages()
    {
        _stickyReferenceImageUrls = new List<string>();
        _stickyReferenceTopicKey = null;
    }
}
