using System.Text.Json;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Home grid and chat: the tiles' routes into the tool flows and their locks, the chat drawer's
/// session list, and Chat with AI (send and reply, attachments, errors, export), each through the
/// calls HomePage, ChatPage, ChatSessionRow and ChatMessageBubble make.
/// </summary>
public class HomeChatTests
{
    /// <summary>Tiles that ToolLauncher and ToolFlowPage send to a screen of their own.</summary>
    private static readonly HashSet<string> OwnScreenIds =
    [
        "study_master", "syllabus_path", "learn_lang", "test", "logic_booster", "teachers",
        "career_launch", "bellalio_coder", "codehub_projects", "codehub_learning",
    ];

    // ── Chat with AI ────────────────────────────────────────────────────────────

    [Fact]
    public async Task AChatMessageGetsTheAssistantsReplyAndIsKeptInItsSession()
    {
        await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;

        // The Chat hero (ToolLauncher "chat_with_ai") opens a fresh chat; ChatPage sends the bar's text.
        chat.NewChat(null);
        var chatId = chat.CurrentChatId!;
        await chat.SendMessageAsync("Explain photosynthesis in a short list", null, null);

        Assert.Null(chat.Error);
        Assert.False(chat.IsLoading);
        Assert.Equal(["assistant", "user", "assistant"], chat.Messages.Select(m => m.Role));
        var reply = chat.Messages[^1];
        Assert.Contains("photosynthesis", reply.Content, StringComparison.OrdinalIgnoreCase);
        // ChatMessageBubble renders the reply's markdown, headings included.
        Assert.Contains("## ", TalkWithAiResponses.ConfidenceBoosterBubbleMarkdown(
            TalkWithAiResponses.BubbleDisplayMarkdown(reply)));

        // The drawer reloads the list: this chat is first, titled by the message, its turns on disk.
        chat.LoadSessions();
        Assert.Equal(chatId, chat.Sessions[0].Id);
        Assert.Equal("Explain photosynthesis in a short list", chat.Sessions[0].Title);
        Assert.Equal(chat.Messages.Select(m => m.Content), chat.GetMessages(chatId).Select(m => m.Content));
    }

    [Fact]
    public async Task AFailedReplyShowsTheMappedErrorAndKeepsTheMessage()
    {
        var email = await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;
        chat.NewChat(null);
        // Another device takes the account over, so the AI endpoint refuses this session.
        await StandIn.SignInOnAnotherDeviceAsync(email, "Phone B");

        await chat.SendMessageAsync("Hello there");

        // ChatPage shows Error in its error bar.
        Assert.Equal("This account is signed in on another device. Sign in again on this PC.", chat.Error);
        Assert.False(chat.IsLoading);
        Assert.Equal("user", chat.Messages[^1].Role);
        Assert.Equal("Hello there", chat.Messages[^1].Content);
        Assert.Contains(chat.Sessions, s => s.Id == chat.CurrentChatId);
    }

    [Fact]
    public async Task AnAttachedFileIsEncodedAndSentWithTheMessage()
    {
        await StandIn.SignInNewUserAsync();
        var pdf = Path.Combine(Path.GetTempPath(), $"notes-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n% study notes\n%%EOF\n");

        // ChatService encodes the bar's attachment this way and posts it as the "images" param.
        var encoded = await ChatApiMediaAttachments.EncodeForApiAsync(null, pdf);
        var urls = JsonSerializer.Deserialize<string[]>(encoded!)!;
        Assert.Equal("data:application/pdf;base64," + Convert.ToBase64String(File.ReadAllBytes(pdf)), Assert.Single(urls));

        // ChatInputBar's "File" pick sent without text.
        var chat = AppServices.Chat;
        chat.NewChat(null);
        await chat.SendMessageAsync("", null, pdf);

        Assert.Null(chat.Error);
        var sent = chat.Messages[^2];
        Assert.Equal("📎 File", sent.Content);
        Assert.Equal(pdf, sent.LocalFilePath);
        Assert.Equal("assistant", chat.Messages[^1].Role);
        Assert.Equal("📎 File", chat.Sessions.First(s => s.Id == chat.CurrentChatId).Title);
    }

    [Fact]
    public async Task AReplyIsExportedAsPdfAndExcelIntoDocuments()
    {
        await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;
        chat.NewChat(null);
        await chat.SendMessageAsync("Tell me about volcanoes");
        var reply = chat.Messages[^1];

        // ChatMessageBubble's "Save as PDF" and "Save as Excel" on an assistant bubble.
        var text = TalkWithAiResponses.UserVisibleText(reply).Trim();
        var pdf = ChatDocumentExporter.ExportPdfToUserDocuments("Chat with AI", text);
        var xlsx = ChatDocumentExporter.ExportExcelToUserDocuments("Chat with AI", text);

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BellaLio", "Chats");
        Assert.Equal(folder, Path.GetDirectoryName(pdf));
        Assert.Equal(folder, Path.GetDirectoryName(xlsx));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        using var book = System.IO.Compression.ZipFile.OpenRead(xlsx);
        Assert.NotNull(book.GetEntry("xl/worksheets/sheet1.xml"));
    }

    // ── Chat drawer: past sessions ──────────────────────────────────────────────

    [Fact]
    public async Task ADrawerRowReopensItsChatAndDeletingTheOpenChatStartsAFreshOne()
    {
        await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;
        chat.NewChat(null);
        var first = chat.CurrentChatId!;
        await chat.SendMessageAsync("What is a prime number?");
        var firstTurns = chat.Messages.Select(m => m.Content).ToList();
        await Task.Delay(2); // chat ids are creation milliseconds
        chat.NewChat(null);
        var second = chat.CurrentChatId!;
        await chat.SendMessageAsync("What is gravity?");

        // Newest first, as the drawer lists them.
        Assert.Equal([second, first], chat.Sessions.Take(2).Select(s => s.Id));

        // ChatSessionRow: pressing the row selects its chat.
        chat.SelectChat(first);
        Assert.Equal(first, chat.CurrentChatId);
        Assert.Equal(firstTurns, chat.Messages.Select(m => m.Content));

        // The row's delete button on another chat leaves the open one alone.
        chat.DeleteChat(second);
        Assert.Equal(first, chat.CurrentChatId);
        Assert.DoesNotContain(chat.Sessions, s => s.Id == second);
        Assert.Empty(chat.GetMessages(second));

        // Deleting the open chat leaves a fresh chat with only its greeting, not listed yet.
        chat.DeleteChat(first);
        Assert.NotEqual(first, chat.CurrentChatId);
        Assert.Equal(["assistant"], chat.Messages.Select(m => m.Role));
        Assert.DoesNotContain(chat.Sessions, s => s.Id == first || s.Id == chat.CurrentChatId);
        chat.LoadSessions();
        Assert.DoesNotContain(chat.Sessions, s => s.Id == first);
    }

    [Fact]
    public async Task AToolStartThatLandsAfterAChatSwitchLeavesThatChatsMessages()
    {
        await StandIn.SignInNewUserAsync();
        var chat = AppServices.Chat;
        chat.NewChat(null);
        var first = chat.CurrentChatId!;
        await chat.SendMessageAsync("What is a prime number?");
        var turns = chat.Messages.Select(m => m.Content).ToList();
        await Task.Delay(2); // chat ids are creation milliseconds

        // A drawer row is pressed while the tool's opening message is still on its way.
        var start = chat.StartToolSessionAsync("be_my", StandIn.LaunchPayload("University professor"));
        chat.SelectChat(first);
        await start;

        Assert.Equal(turns, chat.Messages.Select(m => m.Content));
        Assert.Equal(turns, chat.GetMessages(first).Select(m => m.Content));
    }

    // ── Home grid: tiles into the tool flows, and their locks ───────────────────

    public static TheoryData<string> ToolFlowTileIds() => new(AppConstants.HomeApps
        .Select(a => a.Id)
        .Where(id => !OwnScreenIds.Contains(id) && id != "workshop"));

    [Theory]
    [MemberData(nameof(ToolFlowTileIds))]
    public void EveryTileForTheToolFlowPageHasAFlowThatEndsInAModelItCanOffer(string tileId)
    {
        // ToolLauncher sends these ids to ToolFlowPage, which shows "Unknown tool." without a flow.
        var flow = ToolFlows.Get(tileId);

        Assert.NotNull(flow);
        Assert.Equal(tileId, flow.Id);
        // The model step launches the session, so nothing may follow it, and it needs a model.
        var modelStep = flow.Steps.ToList().IndexOf(ToolFlowStepKind.Model);
        Assert.True(modelStep < 0 || modelStep == flow.Steps.Count - 1);
        Assert.NotEmpty(ToolFlows.ModelsFor(flow.ModelFilter));
    }

    [Theory]
    [InlineData(ModelFilterKind.None, "Texiq AI")]
    [InlineData(ModelFilterKind.VisionOnly, "Actraa AI,Texiq AI")]
    [InlineData(ModelFilterKind.TrioTalkVisionAssist, "Visioniix AI,Texiq AI")]
    [InlineData(ModelFilterKind.TalkWithAiOnly, "Visioniix AI,Actraa AI")]
    [InlineData(ModelFilterKind.All, "Visioniix AI,Actraa AI,Texiq AI")]
    public void AFlowsModelFilterOffersItsModels(ModelFilterKind filter, string models)
    {
        Assert.Equal(models.Split(','), ToolFlows.ModelsFor(filter).Select(m => m.Id));
    }

    [Fact]
    public async Task AnOperatorsAccessChangeRelocksTheTilesOnce()
    {
        var email = await StandIn.SignInNewUserAsync(["*"]);
        await AppServices.ToolAccess.RefreshFromCloudAsync();
        var debate = AppConstants.HomeApps.First(a => a.Id == "debate_master");
        var courses = AppConstants.HomeApps.First(a => a.Id == "study_master");
        Assert.False(AppServices.ToolAccess.IsHomeAppLocked(debate));

        // HomePage rebuilds its tiles on AccessChanged.
        var changes = 0;
        void OnChanged() => changes++;
        AppServices.ToolAccess.AccessChanged += OnChanged;
        try
        {
            await StandIn.OperatorAsync("access", new { email, allowed_tools = new[] { "study_master" } });
            await AppServices.ToolAccess.RefreshFromCloudAsync();
            await AppServices.ToolAccess.RefreshFromCloudAsync();
        }
        finally
        {
            AppServices.ToolAccess.AccessChanged -= OnChanged;
        }

        Assert.Equal(1, changes);
        Assert.True(AppServices.ToolAccess.IsHomeAppLocked(debate));
        Assert.False(AppServices.ToolAccess.IsHomeAppLocked(courses));
    }
}
