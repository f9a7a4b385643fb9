/*
 * Drives the home page: it lays out two hero buttons above a grid of app tiles grouped by
 * category, keeps a slide-out drawer that lists chat sessions with a search filter, and routes
 * clicks to the shell window or to ToolLauncher. Width changes flow through
 * UpdateResponsiveLayout, which sets the top section, sizes the hero images and rebuilds the
 * tiles, with the 720 breakpoint shared by the first two steps. Chat and tool-access events from
 * AppServices refresh the session list, the approval bar and the tiles' lock overlays. The page
 * subscribes to those events in its constructor and detaches them on unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Controls;
using BellaLio.App.Services;
using Windows.UI;
using Windows.System;


namespace BellaLio.App.Views;

public sealed partial class HomePage : Page
{
    private readonly MainWindow _shell;
    /// <summary>
    /// Width-to-height ratio of the hero images; UpdateHeroHeights divides a card's width by it to
    /// get the hero height.
    /// </summary>
    private const double HeroImageAspect = 1.7902097902097902;
    /// <summary>
    /// Set after the first hero bitmaps are assigned, so EnsureHeroBitmaps can skip reloading while
    /// the current decode width is big enough.
    /// </summary>
    private bool _heroBitmapsLoaded;
    /// <summary>
    /// Guards BuildAppsGrid against re-entry while it is clearing and refilling the tile panel.
    /// </summary>
    private bool _buildingApps;
    /// <summary>
    /// Tool ids whose click shows a coming-soon tip instead of launching; an access lock alone does
    /// not give these tiles the locked overlay.
    /// </summary>
    private static readonly HashSet<string> ComingSoonToolIds = new()
    {
        "bellalio_coder",
        "habit_craft",
        "scheduler",
    };
    private List<ChatSession> _allSessions = new();
    /// <summary>
    /// Column count and width of the last tile build, used to skip rebuilds; -1 means nothing has
    /// been built yet and forces the next build.
    /// </summary>
    private int _lastAppsColumns = -1;
    private double _lastAppsPanelWidth = -1;

    public HomePage()
    {
        InitializeComponent();
        _shell = (MainWindow)App.MainWindowInstance;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnPageSizeChanged;
        // The page attaches to these long-lived service events and to the static ChatSessionRow
        // event here, and OnUnloaded detaches all three so they stop calling into this page.
        AppServices.Chat.StateChanged += OnChatStateChanged;
        AppServices.ToolAccess.AccessChanged += OnAccessChanged;
        DrawerSearchBox.TextChanged += DrawerSearch_TextChanged;
        ChatSessionRow.SessionActivated += OnSessionActivated;
    }

    private void OnSessionActivated(object? sender, EventArgs e)
    {
        CloseDrawer();
        _shell.GoChat();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each logo gets its own bitmap decoded at the physical pixel width that fits its slot.
        HeaderLogoImage.Source = NewLogoBitmap(72);
        HubLogoImage.Source = NewLogoBitmap(64);
        DrawerLogoImage.Source = NewLogoBitmap(76);
        BindHome();
        // Sessions are loaded before UpdateSessionsUi so the drawer list is filled on the first
        // pass.
        AppServices.Chat.LoadSessions();
        UpdateSessionsUi();
        UpdateAccessUi();
        UpdateResponsiveLayout(ActualWidth);
        NestedScrollAssist.ConfigureVerticalPageScroll(HomeScroll);
        NestedScrollAssist.EnableReliableWheelScroll(HomeScroll);
        // The entrance storyboard is started from the dispatcher queue so it runs after the
        // current load pass; any failure to begin it is ignored.
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                HomeEntranceStoryboard.Begin();
            }
            catch
            {
            }
        });
        // Both tasks are started and discarded; the page does not wait on them.
        _ = AppServices.DashboardSync.SyncFromLocalStoresAsync();
        _ = PrewarmUnityAfterHomeReadyAsync();
    }

    private static async System.Threading.Tasks.Task PrewarmUnityAfterHomeReadyAsync()
    {
        try
        {
            // The 900 ms wait lets the home page settle first; ConfigureAwait(false) lets the rest
            // run off the UI thread, and any exception is swallowed.
            await System.Threading.Tasks.Task.Delay(900).ConfigureAwait(false);
            await AppServices.Unity.EnsurePrewarmAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AppServices.Chat.StateChanged -= OnChatStateChanged;
        AppServices.ToolAccess.AccessChanged -= OnAccessChanged;
        ChatSessionRow.SessionActivated -= OnSessionActivated;
    }

    private void OnChatStateChanged() => UpdateSessionsUi();

    private void OnAccessChanged()
    {
        // The work is posted to the UI thread before touching controls. Resetting _lastAppsColumns
        // forces BuildAppsGrid to rebuild, because each tile's lock overlay depends on the access
        // state.
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateAccessUi();
            _lastAppsColumns = -1;
            UpdateResponsiveLayout(ActualWidth);
        });
    }

    private void UpdateAccessUi()
    {
        // IsOpen and Visibility are both set from the same flag so the bar is shown and hidden
        // together.
        PendingApprovalBar.IsOpen = AppServices.ToolAccess.IsPendingApproval;
        PendingApprovalBar.Visibility = AppServices.ToolAccess.IsPendingApproval ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateResponsiveLayout(e.NewSize.Width);

    private void HomePage_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys are left to the drawer while it is open.
        if (DrawerPanel.Visibility == Visibility.Visible)
            return;

        // Let text input handle its own keys.
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox or AutoSuggestBox)
            return;

        var current = HomeScroll.VerticalOffset;
        var max = HomeScroll.ScrollableHeight;
        // A page step is 85% of the viewport but at least 120 px; for a 600 px viewport that is
        // 510 px. Arrow keys move 72 px.
        var page = Math.Max(120, HomeScroll.ViewportHeight * 0.85);

        double? target = e.Key switch
        {
            VirtualKey.Up or VirtualKey.GamepadDPadUp => current - 72,
            VirtualKey.Down or VirtualKey.GamepadDPadDown => current + 72,
            VirtualKey.PageUp => current - page,
            VirtualKey.PageDown => current + page,
            VirtualKey.Home => 0,
            VirtualKey.End => max,
            _ => null
        };

        if (target is null)
            return;

        // The target is clamped to [0, ScrollableHeight], so Up at the top stays at 0. The key is
        // only marked handled when it was mapped to a scroll.
        HomeScroll.ChangeView(null, Math.Clamp(target.Value, 0, max), null, disableAnimation: false);
        e.Handled = true;
    }

    private void UpdateResponsiveLayout(double width)
    {
        // Every layout step works from the content width the metrics helper computes with the
        // sidebar hidden, not from the raw page width.
        var contentWidth = PageLayoutMetrics.ContentWidth(width, sidebarVisible: false);
        ApplyTopSectionLayout(contentWidth);
        UpdateHeroHeights(contentWidth);
        BuildAppsGrid(contentWidth);
    }

    private void ApplyTopSectionLayout(double contentWidth)
    {
        // The hero stack and the apps card are placed in rows 0 and 1, so at least two rows must
        // exist before the row assignments below.
        while (TopSectionGrid.RowDefinitions.Count < 2)
            TopSectionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var useColumns = contentWidth >= 720;

        // The top grid is always a single star column with the hero above the apps card. These
        // indexes expect at least two column definitions from the markup.
        TopSectionGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        TopSectionGrid.ColumnDefinitions[1].Width = new GridLength(0);

        Grid.SetColumn(HeroStack, 0);
        Grid.SetRow(HeroStack, 0);
        Grid.SetColumnSpan(HeroStack, 1);

        Grid.SetColumn(AppsCard, 0);
        Grid.SetRow(AppsCard, 1);
        Grid.SetColumnSpan(AppsCard, 1);
        AppsCard.Visibility = Visibility.Visible;

        HeroStack.ColumnSpacing = useColumns ? 16 : 0;
        HeroStack.RowSpacing = useColumns ? 0 : 16;
        // At 720 px or wider the two hero buttons sit side by side with 16 px between them; below
        // that the second column collapses to zero and the chat hero moves to row 1.
        HeroStack.ColumnDefinitions[1].Width = useColumns
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);

        Grid.SetColumn(TalkHeroBtn, 0);
        Grid.SetRow(TalkHeroBtn, 0);
        Grid.SetColumnSpan(TalkHeroBtn, 1);

        if (useColumns)
        {
            Grid.SetColumn(ChatHeroBtn, 1);
            Grid.SetRow(ChatHeroBtn, 0);
            Grid.SetColumnSpan(ChatHeroBtn, 1);
        }
        else
        {
            Grid.SetColumn(ChatHeroBtn, 0);
            Grid.SetRow(ChatHeroBtn, 1);
            Grid.SetColumnSpan(ChatHeroBtn, 1);
        }
    }

    private void UpdateHeroHeights(double contentWidth)
    {
        const double heroGap = 16;
        // The 720 breakpoint has to match ApplyTopSectionLayout so the computed card width matches
        // the real layout.
        var doubleColumn = contentWidth >= 720;
        var colSpacing = doubleColumn ? heroGap : 0;
        // For a content width of 1000 the inner width is 964, each of the two cards is (964 - 16)
        // / 2 = 474, and the height is about 474 / 1.79 = 265. At 600 wide a single card is 564
        // and about 315 tall. Heights are kept within 140 to 520.
        var innerWidth = Math.Max(120, contentWidth - 36);
        var cardWidth = doubleColumn
            ? Math.Max(120, (innerWidth - colSpacing) / 2)
            : Math.Max(160, innerWidth);
        var heroHeight = cardWidth / HeroImageAspect;
        heroHeight = Math.Clamp(heroHeight, 140, 520);

        TalkHeroHost.Height = heroHeight;
        ChatHeroHost.Height = heroHeight;

        EnsureHeroBitmaps((int)Math.Ceiling(cardWidth));
    }

    private void EnsureHeroBitmaps(int cardWidthPx)
    {
        // Decodes at twice the card width but at least 1024 and at most 2048: a 474 px card
        // decodes at 1024, a 700 px card at 1400, and a 1200 px card at 2048.
        var decodeWidth = Math.Clamp(Math.Max(cardWidthPx * 2, 1024), 512, 2048);
        // Bitmaps are replaced only when a larger decode width is needed, so growing the window
        // reloads them and shrinking it does not.
        if (_heroBitmapsLoaded && TalkHeroImage.Source is BitmapImage current && current.DecodePixelWidth >= decodeWidth)
            return;

        TalkHeroImage.Source = NewHeroBitmap("ms-appx:///Assets/Images/home_live_talk_with_ai.jpg", decodeWidth);
        ChatHeroImage.Source = NewHeroBitmap("ms-appx:///Assets/Images/home_chat_with_ai.jpg", decodeWidth);
        _heroBitmapsLoaded = true;
    }

    private static BitmapImage NewHeroBitmap(string uri, int decodeWidth) =>
        new()
        {
            DecodePixelWidth = decodeWidth,
            DecodePixelType = DecodePixelType.Physical,
            UriSource = new Uri(uri),
        };

    private static BitmapImage NewLogoBitmap(int decodeWidth) =>
        new()
        {
            DecodePixelWidth = decodeWidth,
            DecodePixelType = DecodePixelType.Physical,
            UriSource = new Uri("ms-appx:///Assets/Images/ic_obdefen_logo.png"),
        };

    private void BuildAppsGrid(double appsPanelWidth)
    {
        // Widths under 80 are ignored, as is a call that arrives while a build is running.
        if (appsPanelWidth < 80 || _buildingApps)
            return;

        var tabletOrDesktop =
            appsPanelWidth >= 900;
        // Four columns at 900 px or more, two from 560, one below. In the four-column case each
        // category still gets innerColumns (two) tiles per row, and categories are shown in pairs,
        // which gives four tiles across.
        var innerColumns = appsPanelWidth < 560 ? 1 : 2;
        var columns = tabletOrDesktop ? 4 : innerColumns;
        var tileHeight = PageLayoutMetrics.Scale(232, appsPanelWidth);

        // Skips the rebuild when the column count is unchanged, the width moved by less than 24 px
        // and tiles already exist: 1000 to 1010 is skipped, 1000 to 1030 rebuilds.
        if (columns == _lastAppsColumns && Math.Abs(appsPanelWidth - _lastAppsPanelWidth) < 24 &&
            AppsRowsPanel.Children.Count > 0)
        {
            return;
        }

        _lastAppsColumns = columns;
        _lastAppsPanelWidth = appsPanelWidth;

        _buildingApps = true;
        try
        {
            AppsRowsPanel.Children.Clear();
            // App ids must be unique ignoring case, because ToDictionary throws on a duplicate
            // key.
            var byId = BellaLio.App.Helpers.AppConstants.HomeApps
                .ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
            var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sections = new List<(string Title, List<HomeAppItem> Apps)>();

            foreach (var (title, ids) in BellaLio.App.Helpers.HomeAppTileFactory.WebsiteCategories)
            {
                // Category ids with no matching app are dropped and empty categories are skipped.
                // The placed set only keeps apps out of "More", so an app listed in two categories
                // shows in both.
                var catApps = ids
                    .Where(byId.ContainsKey)
                    .Select(id => byId[id])
                    .ToList();
                if (catApps.Count == 0)
                    continue;
                foreach (var app in catApps)
                    placed.Add(app.Id);
                sections.Add((title, catApps));
            }

            // Apps that are in no category are collected into a trailing "More" section.
            var more = BellaLio.App.Helpers.AppConstants.HomeApps
                .Where(a => !placed.Contains(a.Id))
                .ToList();
            if (more.Count > 0)
                sections.Add(("More", more));

            if (tabletOrDesktop)
            {
                // Sections are paired in order; with five sections the rows are (0,1), (2,3), and
                // then section 4 alone in full width.
                for (var i = 0; i < sections.Count; i += 2)
                {
                    var left = sections[i];
                    if (i + 1 < sections.Count)
                    {
                        var right = sections[i + 1];
                        AppsRowsPanel.Children.Add(
                            CreatePairedCategoryRow(left, right, innerColumns, tileHeight, appsPanelWidth));
                    }
                    else
                    {
                        AppsRowsPanel.Children.Add(
                            CreateCategoryColumn(left.Title, left.Apps, innerColumns, tileHeight, appsPanelWidth));
                    }
                }

                return;
            }

            foreach (var (title, apps) in sections)
            {
                AppsRowsPanel.Children.Add(
                    CreateCategoryColumn(title, apps, innerColumns, tileHeight, appsPanelWidth));
            }
        }
        finally
        {
            _buildingApps = false;
            // Scroll chaining and wheel hooks are refreshed after the new tiles are in the tree,
            // on a later dispatcher pass, even when the build threw.
            DispatcherQueue.TryEnqueue(() =>
            {
                NestedScrollAssist.ConfigureScrollChains(MainContentPanel);
                NestedScrollAssist.RefreshInteractiveScrollHooks(HomeScroll);
            });
        }
    }

    private Grid CreatePairedCategoryRow(
        (string Title, List<HomeAppItem> Apps) left,
        (string Title, List<HomeAppItem> Apps) right,
        int innerColumns,
        double tileHeight,
        double contentWidth)
    {
        // Both halves are equal star columns 48 px apart, so paired categories get the same width
        // whatever their tile counts.
        var row = new Grid
        {
            ColumnSpacing = 48,
            Margin = new Thickness(8, 0, 8, 0),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftColumn = CreateCategoryColumn(left.Title, left.Apps, innerColumns, tileHeight, contentWidth);
        var rightColumn = CreateCategoryColumn(right.Title, right.Apps, innerColumns, tileHeight, contentWidth);

        Grid.SetColumn(rightColumn, 1);
        row.Children.Add(leftColumn);
        row.Children.Add(rightColumn);
        return row;
    }

    private StackPanel CreateCategoryColumn(
        string title,
        IReadOnlyList<HomeAppItem> apps,
        int columns,
        double tileHeight,
        double contentWidth)
    {
        var column = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
        column.Children.Add(CreateAppsCategoryHeader(title));
        AppendAppRows(column, apps, columns, tileHeight, contentWidth);
        return column;
    }

    private static FrameworkElement CreateAppsCategoryHeader(string title)
    {
        // Titles are matched exactly and case-sensitively; any other title uses the last accent.
        var accent = title switch
        {
            "Core Learning Paths" => Color.FromArgb(255, 249, 115, 22),
            "Exams & Skill Assessments" => Color.FromArgb(255, 29, 78, 216),
            "Code & career" => Color.FromArgb(255, 168, 85, 247),
            "Focus & wellness" => Color.FromArgb(255, 20, 184, 166),
            _ => Color.FromArgb(255, 99, 102, 241),
        };

        // The banner background moves each channel 88% of the way toward 255. For the accent (249,
        // 115, 22) that gives 254, 238 and 227.
        var bannerBg = Color.FromArgb(
            255,
            (byte)Math.Round(accent.R + (255 - accent.R) * 0.88),
            (byte)Math.Round(accent.G + (255 - accent.G) * 0.88),
            (byte)Math.Round(accent.B + (255 - accent.B) * 0.88));

        var label = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Application.Current.Resources.TryGetValue("PrimaryTextBrush", out var primary)
                ? primary as Brush ?? new SolidColorBrush(Color.FromArgb(255, 17, 24, 39))
                : new SolidColorBrush(Color.FromArgb(255, 17, 24, 39)),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var underline = new Border
        {
            Height = 4,
            Width = 72,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var inner = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(label);
        inner.Children.Add(underline);

        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(bannerBg),
            Padding = new Thickness(18, 8, 18, 10),
            Margin = new Thickness(8, 4, 8, 10),
            Child = inner,
        };
    }

    private void AppendAppRows(
        Panel host,
        IReadOnlyList<HomeAppItem> apps,
        int columns,
        double tileHeight,
        double contentWidth)
    {
        const double gap = 20;
        // Each row takes the next `columns` apps. With 5 apps and 2 columns the rows are [0,1],
        // [2,3], [4, blank].
        for (var rowStart = 0; rowStart < apps.Count; rowStart += columns)
        {
            var row = new Grid
            {
                ColumnSpacing = gap,
                Margin = new Thickness(0, 0, 0, 16),
            };
            for (var c = 0; c < columns; c++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (var c = 0; c < columns; c++)
            {
                var i = rowStart + c;
                if (i >= apps.Count)
                {
                    // Blank borders fill the last row's unused cells so its tiles keep the same
                    // width as the rows above.
                    var empty = new Border();
                    Grid.SetColumn(empty, c);
                    row.Children.Add(empty);
                    continue;
                }

                var app = apps[i];
                // A tile counts as locked when the app is marked Locked or the access service
                // locks it. The overlay shows for a marked-locked app, and for an access-locked
                // one only when it is not in the coming-soon set.
                var locked = app.Locked || AppServices.ToolAccess.IsHomeAppLocked(app);
                var showComingSoonOverlay = app.Locked || (locked && !ComingSoonToolIds.Contains(app.Id));
                var btn = BellaLio.App.Helpers.HomeAppTileFactory.Create(
                    app,
                    tileHeight,
                    App_Click,
                    showLockedOverlay: showComingSoonOverlay,
                    contentWidth: contentWidth);
                Grid.SetColumn(btn, c);
                row.Children.Add(btn);
            }

            host.Children.Add(row);
        }
    }

    private void BindHome()
    {
        CopyrightFooter.Text = AppBranding.CopyrightNotice;
        var initials = ProfileInitials();
        ProfileBtn.Content = initials;
        DrawerProfileBtn.Content = initials;
        // Falls back to "Guest" when there is no signed-in user.
        DrawerWelcomeText.Text = "Welcome back " + (AppServices.Auth.CurrentUser?.Email ?? "Guest") + "!";
    }

    private void UpdateSessionsUi()
    {
        // Takes a snapshot of the service's sessions, so the filter works on a stable list until
        // the next state change.
        _allSessions = AppServices.Chat.Sessions.ToList();
        ApplySessionFilter();

        var initials = ProfileInitials();
        ProfileBtn.Content = initials;
        DrawerProfileBtn.Content = initials;
        DrawerWelcomeText.Text = "Welcome back " + (AppServices.Auth.CurrentUser?.Email ?? "Guest") + "!";
    }

    private void ApplySessionFilter()
    {
        // The null-conditional access covers a call made before the search box exists. An empty
        // query shows the whole snapshot; otherwise titles are matched as case-insensitive
        // substrings.
        var query = DrawerSearchBox?.Text?.Trim() ?? "";
        SessionsList.ItemsSource = string.IsNullOrEmpty(query)
            ? _allSessions
            : _allSessions.Where(s => s.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static string ProfileInitials()
    {
        var email = AppServices.Auth.CurrentUser?.Email ?? "";
        // Takes the text before '@' and uses the first letters of up to two parts split on space,
        // dot, underscore or hyphen: "first.last@host" gives "FL". With no user or no letters the
        // result is "U".
        var local = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        var initials = string.Concat(local
            .Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));
        return string.IsNullOrEmpty(initials) ? "U" : initials;
    }

    private void OpenDrawer()
    {
        DrawerPanel.Visibility = Visibility.Visible;
        DrawerScrim.Visibility = Visibility.Visible;
        // Clearing the text counts as a programmatic change that DrawerSearch_TextChanged ignores,
        // so the filter is applied directly below.
        DrawerSearchBox.Text = "";
        SetDrawerModeSegment(talkActive: false);
        ApplySessionFilter();
    }

    private void CloseDrawer()
    {
        DrawerPanel.Visibility = Visibility.Collapsed;
        DrawerScrim.Visibility = Visibility.Collapsed;
        DrawerSearchBox.Text = "";
    }

    private void DrawerScrim_Tapped(object sender, TappedRoutedEventArgs e) => CloseDrawer();

    private void Menu_Click(object sender, RoutedEventArgs e) => OpenDrawer();

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    private void Profile_Click(object sender, RoutedEventArgs e) => _shell.GoSettings();

    private void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        ToolLauncher.TryLaunch(_shell, "dashboard", ProgressCard);
    }

    private void Dashboard_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        DashboardRow.BorderBrush = (Brush)Application.Current.Resources["HomeCardHoverBorderBrush"];
        DashboardRow.Background = (Brush)Application.Current.Resources["HomeDashboardHoverBrush"];
        // On hover the row and button use resource brushes, with a fixed indigo border on the
        // button; exiting sets fixed white backgrounds and a grey border.
        DashboardCta.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 79, 70, 229));
        DashboardCta.Background = (Brush)Application.Current.Resources["HomeDashboardHoverBrush"];
    }

    private void Dashboard_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        DashboardRow.BorderBrush = (Brush)Application.Current.Resources["HomeCardBorderBrush"];
        DashboardRow.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
        DashboardCta.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 209, 213, 219));
        DashboardCta.Background = new SolidColorBrush(Microsoft.UI.Colors.White);
    }

    private void DrawerProfile_Click(object sender, RoutedEventArgs e)
    {
        CloseDrawer();
        _shell.GoSettings();
    }

    private void DrawerSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only user edits refilter; text set from code, such as clearing on open or close, is
        // ignored here.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.ProgrammaticChange)
            return;
        ApplySessionFilter();
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // The drawer closes only when the launch succeeds, so a refused launch leaves it open.
        if (!ToolLauncher.TryLaunch(_shell, "chat_with_ai", sender as FrameworkElement))
            return;
        CloseDrawer();
    }

    private void DrawerTalkSeg_Click(object sender, RoutedEventArgs e)
    {
        // The segment style is set first, then the same path as the talk button runs.
        SetDrawerModeSegment(talkActive: true);
        TalkWithAi_Click(sender, e);
    }

    private void DrawerChatSeg_Click(object sender, RoutedEventArgs e)
    {
        SetDrawerModeSegment(talkActive: false);
        NewChat_Click(sender, e);
    }

    private void SetDrawerModeSegment(bool talkActive)
    {
        DrawerTalkSeg.Style = (Style)Application.Current.Resources[
            talkActive ? "SidebarModeSegmentActiveButton" : "SidebarModeSegmentButton"];
        DrawerChatSeg.Style = (Style)Application.Current.Resources[
            talkActive ? "SidebarModeSegmentButton" : "SidebarModeSegmentActiveButton"];
    }

    private void ChatHero_Click(object sender, RoutedEventArgs e)
    {
        ToolLauncher.TryLaunch(_shell, "chat_with_ai", ChatHeroBtn);
    }

    private void TalkHero_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when TryLaunchTalk allows it.
        if (!ToolLauncher.TryLaunchTalk(_shell, TalkHeroBtn))
            return;
        CloseDrawer();
        _shell.GoUnity("actraa");
    }

    private void TalkWithAi_Click(object sender, RoutedEventArgs e)
    {
        if (!ToolLauncher.TryLaunchTalk(_shell, sender as FrameworkElement))
            return;
        // Hides the talk overlay as well, because this handler is shared by the drawer segment and
        // the landscape and portrait buttons.
        TalkOverlay.Visibility = Visibility.Collapsed;
        CloseDrawer();
        _shell.GoUnity("actraa");
    }

    private void TalkOverlay_Dismiss(object sender, TappedRoutedEventArgs e) =>
        TalkOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Marking the tap handled stops it from bubbling to ancestor Tapped handlers, so a tap on the
    /// content does not dismiss the overlay.
    /// </summary>
    private void TalkOverlay_Content_Tapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

    private void App_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string id are acted on.
        if (sender is not Button btn || btn.Tag is not string id) return;

        if (id == "write_check")
        {
            ShowInfoTip(btn, "Write&Check is Android-compatible right now. Please use it on Android.");
            return;
        }

        // First needs an app whose Id equals the tag exactly, with a case-sensitive match, and
        // throws if none does.
        var app = BellaLio.App.Helpers.AppConstants.HomeApps.First(a => a.Id == id);
        // The checks run in order: apps marked locked, coming-soon ids, then the access lock,
        // which shows the pending-approval text while approval is pending. Only an app that passes
        // all three is launched.
        if (app.Locked)
        {
            ShowInfoTip(btn, AppServices.ToolAccess.AccessBlockedMessage());
            return;
        }

        if (ComingSoonToolIds.Contains(id))
        {
            ShowInfoTip(btn, "Coming soon on Android and Windows.");
            return;
        }

        if (AppServices.ToolAccess.IsHomeAppLocked(app))
        {
            var message = AppServices.ToolAccess.IsPendingApproval
                ? "Your account is pending approval. You will get access soon."
                : AppServices.ToolAccess.AccessBlockedMessage();
            ShowInfoTip(btn, message);
            return;
        }

        ToolLauncher.TryLaunch(_shell, id, btn);
    }

    private static void ShowInfoTip(FrameworkElement target, string message)
    {
        // A new flyout is made for each tip. The message passes through UiNotice.FriendlyMessage
        // and wraps at 280 px.
        var flyout = new Flyout
        {
            Content = new TextBlock { Text = UiNotice.FriendlyMessage(message), TextWrapping = TextWrapping.Wrap, MaxWidth = 280 }
        };
        flyout.ShowAt(target);
    }

    private void Landscape_Click(object sender, RoutedEventArgs e) => TalkWithAi_Click(sender, e);

    private void Portrait_Click(object sender, RoutedEventArgs e) => TalkWithAi_Click(sender, e);
}
