/*
 * Shows debate insights as a tab view with one tab per section label, where each tab fetches its
 * markdown from the helper the first time it is selected. The tab view, a per-section result
 * cache, the presenters and a transcript captured once at build time are shared by closures for
 * the selection handler and the returned loader. Callers must invoke that loader after building so
 * the first tab is selected and loaded. The panel is either shown in a modal dialog, only while
 * debate mode is active, or returned for inline hosting.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using BellaLio.App.Controls;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class DebateInsightsDialog
{
    public static async Task ShowAsync(XamlRoot xamlRoot, ChatService chat)
    {
        if (!chat.IsDebateMasterActive())
            return;

        var (tabView, loadSelectedAsync) = BuildPanel(chat);
        // Awaiting the first section here means the dialog opens only after that fetch finishes.
        await loadSelectedAsync();
        var dialog = new ContentDialog
        {
            Title = "Debate insights",
            RequestedTheme = ElementTheme.Light,
            Content = new Grid { MinWidth = 480, MinHeight = 360, Children = { tabView } },
            CloseButtonText = "Close",
            XamlRoot = xamlRoot,
        };
        await ContentDialogGate.ShowAsync(dialog);
    }

    /// <summary>Inline debate insights panel.</summary>
    public static (FrameworkElement Panel, Func<Task> Refresh) BuildInlinePanel(ChatService chat)
    {
        // Refresh reselects the first tab, but sections already in the cache are not fetched
        // again.
        var (tabView, refresh) = BuildPanel(chat);
        return (tabView, refresh);
    }

    private static (TabView TabView, Func<Task> LoadSelectedAsync) BuildPanel(ChatService chat)
    {
        var tabView = new TabView { TabWidthMode = TabViewWidthMode.Equal, CanDragTabs = false, CanReorderTabs = false };
        // Maps each tab header to its fetched markdown, and it is never cleared.
        var cache = new Dictionary<string, string>();
        // Built once, so messages added after the panel is created are not in any later fetch.
        var transcript = DebateInsightsHelper.BuildConversationTranscript(chat.Messages);
        var presenters = new Dictionary<string, MarkdownTextPresenter>();

        foreach (var name in DebateInsightsHelper.TabLabels)
        {
            var presenter = new MarkdownTextPresenter
            {
                Markdown = "Loading…",
                DisplayMode = MarkdownDisplayMode.Assistant,
                ShowAiDisclaimer = false,
            };
            presenters[name] = presenter;
            tabView.TabItems.Add(new TabViewItem
            {
                Header = name,
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = presenter,
                },
            });
        }

        // Each selection change tries to load the newly selected tab.
        tabView.SelectionChanged += async (_, _) => await LoadSelectedAsync(tabView, cache, chat, transcript, presenters);
        return (tabView, async () =>
        {
            // Guards against an empty tab view before forcing index 0.
            if (tabView.TabItems.Count <= 0)
                return;
            tabView.SelectedIndex = 0;
            await LoadSelectedAsync(tabView, cache, chat, transcript, presenters);
        });
    }

    private static async Task LoadSelectedAsync(
        TabView tabView,
        Dictionary<string, string> cache,
        ChatService chat,
        string transcript,
        Dictionary<string, MarkdownTextPresenter> presenters)
    {
        if (tabView.SelectedItem is not TabViewItem item)
            return;
        var section = item.Header?.ToString() ?? "";
        // Ignores header-less tabs and sections already stored in the cache.
        if (string.IsNullOrEmpty(section) || cache.ContainsKey(section))
            return;
        if (!presenters.TryGetValue(section, out var presenter))
            return;

        // Shows the loading text while the fetch is pending.
        presenter.Markdown = "Loading…";
        cache[section] = await DebateInsightsHelper.FetchSectionAsync(
            section, chat.DebateTopic ?? "", chat.DebateSide, transcript);
        presenter.Markdown = cache[section];
    }
}
