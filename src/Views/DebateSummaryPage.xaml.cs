/*
 * Summarizes a finished debate from the chat that a DebateSummaryNav identifies. OnNavigatedTo
 * selects that chat in the shared chat service, then reads its messages, topic and side.
 * DebateRoundTracker supplies the average score and round count, and a fixed order of checks picks
 * one feedback line.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Views;

/// <summary>
/// Navigation parameter whose required ChatId must be set when it is created.
/// </summary>
public sealed class DebateSummaryNav
{
    public required string ChatId { get; init; }
}

public sealed partial class DebateSummaryPage : Page
{
    private readonly MainWindow _shell;

    public DebateSummaryPage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        BrandHeader.Apply("Debate complete", goHomeOnBack: true);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is not DebateSummaryNav nav)
            return;

        PageHost.Background = ToolTheme.PageGradient("Debate Master");
        HomeBtn.Background = ToolTheme.CtaBrush("Debate Master");

        var chat = Services.AppServices.Chat;
        // The chat is selected first, and Messages, DebateTopic and DebateSide are read only after
        // this call.
        chat.SelectChat(nav.ChatId);
        var messages = chat.Messages;
        var topic = chat.DebateTopic ?? "Debate";
        // Math.Round rounds halves to even by default, so 72.5 gives 72 and 73.5 gives 74.
        var avg = (int)Math.Round(DebateRoundTracker.AverageScore(messages));
        var rounds = DebateRoundTracker.ScoredRounds(messages);
        var side = chat.DebateSide ?? "—";

        TopicText.Text = $"{topic} · You argued: {side}";
        ScoreText.Text = $"Average argument score: {avg}/100";
        RoundsText.Text = $"{rounds} rounds completed";
        // Only user messages scored below 60 count, because the pattern "is < 60" is false for a
        // null score. A missing label becomes "Needs work" and duplicate labels are shown once.
        var weak = messages
            .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                        && m.DebateScore is < 60)
            .Select(m => m.DebateScoreLabel ?? "Needs work")
            .Distinct()
            .ToList();

        // Set when any user label looks like "Covered 2/3", meaning it starts with "Covered " and
        // contains a slash.
        var partialCoverage = messages.Any(m =>
            string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
            && m.DebateScoreLabel is { } lbl
            && lbl.StartsWith("Covered ", StringComparison.OrdinalIgnoreCase)
            && lbl.Contains('/'));

        // Weak scores take priority, then partial coverage, and only when neither applies is the
        // strong-finish message shown.
        WeakText.Text = weak.Count > 0
            ? $"Needs attention: {string.Join(", ", weak)} — try clearer evidence and examples next time."
            : partialCoverage
                ? "Partial coverage — you hit some AI points but not all. Address each example next round."
                : "Strong finish — keep building with evidence and counter-arguments.";
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _shell.GoHome();

    private void NewDebate_Click(object sender, RoutedEventArgs e) => _shell.GoTool("debate_master");
}
