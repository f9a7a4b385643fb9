/*
 * Keeps a chat ListView pinned to its newest item and gives it direct mouse-wheel scrolling. State
 * for each list lives in a ScrollExtras held in a weak table, so it goes away with the list.
 * ScheduleScrollToEnd takes a new token and starts a run of delayed passes that each call
 * ScrollToEnd on the UI thread; a newer call changes the token and stops older runs. Hooks on the
 * list's size and its ScrollViewer's ViewChanged track whether the user has scrolled away from the
 * end, and jumps made by ScrollToEnd raise a flag so their own view changes are not read as user
 * scrolls. Unless force is set, every path gives up when auto-scroll is off, speech is
 * user-paused, or the user has scrolled away.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Services;


namespace BellaLio.App.Helpers;

/// <summary>Keeps ChatPage chat list scrolled to the latest message (multi-pass after layout / font load).</summary>
public static class ChatListScrollHelper
{
    /// <summary>
    /// Distance in pixels from the end within which the viewer still counts as at the bottom, so a
    /// small user scroll keeps auto-follow on.
    /// </summary>
    private const double StickToBottomPx = 56;
    /// <summary>
    /// Holds state for each ListView; the weak table does not keep the list alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ListView, ScrollExtras> _extras = new();
    /// <summary>
    /// Records lists whose wheel handler is installed; only the presence of a key matters, and the
    /// value is one shared placeholder object.
    /// </summary>
    private static readonly ConditionalWeakTable<ListView, object> _wheelHooked = new();
    private static readonly object _wheelSentinel = new();

    /// <summary>Hooks the mouse wheel on the list to scroll its inner ScrollViewer directly; installs once per list.</summary>
    public static void EnableUserWheelScroll(ListView list)
    {
        // Prevents a second wheel handler from being added when this is called again for the same
        // list.
        if (_wheelHooked.TryGetValue(list, out _))
        {
            return;
        }

        _wheelHooked.Add(list, _wheelSentinel);

        PointerEventHandler handler = (_, e) =>
        {
            var props = e.GetCurrentPoint(list).Properties;
            if (props.IsHorizontalMouseWheel)
            {
                return;
            }

            var wheelDelta = props.MouseWheelDelta;
            if (wheelDelta == 0)
            {
                return;
            }

            var sv = FindVisualChild<ScrollViewer>(list);
            if (sv is null || sv.ScrollableHeight <= 0)
            {
                return;
            }

            // Subtracting the delta scrolls up for a positive delta: offset 500 with delta 120
            // targets 380, and the result is clamped to 0..ScrollableHeight.
            var target = Math.Clamp(sv.VerticalOffset - wheelDelta, 0, sv.ScrollableHeight);
            // When the clamp leaves the offset unchanged, for example already at the top or
            // bottom, the event is left unhandled.
            if (Math.Abs(target - sv.VerticalOffset) < 0.01)
            {
                return;
            }

            sv.ChangeView(null, target, null, disableAnimation: false);
            // Marking the event handled keeps the ListView's own wheel handling from scrolling a
            // second time.
            e.Handled = true;
        };

        try
        {
            // Passing true makes the handler run even when an inner element has already handled
            // the wheel event.
            list.AddHandler(UIElement.PointerWheelChangedEvent, handler, true);
        }
        catch (Exception)
        {
            // If hook fails, keep default wheel behavior.
        }

        // Scroll settings are applied on Loaded because the templated ScrollViewer may not exist
        // before then; if none is found, nothing changes.
        list.Loaded += (_, _) =>
        {
            var sv = FindVisualChild<ScrollViewer>(list);
            if (sv is null)
            {
                return;
            }

            sv.VerticalScrollMode = ScrollMode.Enabled;
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.IsVerticalRailEnabled = true;
            sv.IsScrollInertiaEnabled = true;
        };
    }

    /// <summary>
    /// Fire-and-forget coalesced scroll to end (iPhone-like: new messages appear at bottom without manual scroll).
    /// Only scrolls when the user has not scrolled away from the end and speech is not paused, unless force is true.
    /// </summary>
    public static void ScheduleScrollToEnd(ListView list, bool force = false)
    {
        if (list.Items.Count == 0)
        {
            return;
        }

        // The preference is read on every call, so a change takes effect on the next schedule
        // without reinstalling any hooks.
        if (!force && !SpeechPreferences.LoadChatAutoScrollEnabled())
        {
            return;
        }

        if (AppServices.Speech.IsUserPaused && !force)
        {
            return;
        }

        // force clears the scrolled-away mark so the list follows the end again; without force, a
        // user who has scrolled away blocks the schedule.
        var extras = _extras.GetOrCreateValue(list);
        if (force)
        {
            extras.UserScrolledAway = false;
        }
        else if (extras.UserScrolledAway)
        {
            return;
        }

        // Each call takes a new token, and any earlier pass loop that later sees a different token
        // stops, so only the latest schedule keeps scrolling.
        var token = Interlocked.Increment(ref extras.ScrollToken);
        EnsureContentLayoutStickHooked(list, extras);
        // Not awaited, so the caller returns at once while the passes run.
        _ = RunScheduleScrollToEndAsync(list, token, extras, force);
    }

    /// <summary>
    /// Schedules a coalesced scroll to end and returns immediately.
    /// </summary>
    public static Task ScrollToEndAfterLayoutAsync(ListView list, int initialDelayMs = 32, int followUpDelayMs = 160)
    {
        ScheduleScrollToEnd(list);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tiered delays allow async font/markdown layout to grow content height before jumping to the end.
    /// </summary>
    private static async Task RunScheduleScrollToEndAsync(
        ListView list,
        int token,
        ScrollExtras extras,
        bool force)
    {
        // The values are cumulative times from the start, not gaps: the waits are 32, 128, 240 and
        // 500 ms, so the last pass runs about 900 ms after the call.
        var sequence = new[] { 32, 160, 400, 900 };
        var elapsed = 0;
        foreach (var stepEnd in sequence)
        {
            var delay = stepEnd - elapsed;
            if (delay > 0)
            {
                await Task.Delay(delay);
            }

            elapsed = stepEnd;
            // Every condition is checked again before each pass, because a newer schedule, a pause
            // or a user scroll may have happened during the wait.
            if (extras.ScrollToken != token)
            {
                break;
            }

            if (!force && !SpeechPreferences.LoadChatAutoScrollEnabled())
            {
                break;
            }

            if (AppServices.Speech.IsUserPaused && !force)
            {
                break;
            }

            if (extras.UserScrolledAway && !force)
            {
                break;
            }

            // The token and the pause are checked again inside the callback, since either can
            // change between the checks above and the callback running.
            await Extensions.AsyncJoinableTaskFactoryExtension.RunOnUiThreadAsync(() =>
            {
                if (extras.ScrollToken == token && (!AppServices.Speech.IsUserPaused || force))
                {
                    ScrollToEnd(list, disableAnimation: true, force: force);
                }
            });
        }
    }

    /// <summary>Jump to end via the inner ScrollViewer, falling back to ListView.ScrollIntoView.</summary>
    public static void ScrollToEnd(ListView list, bool disableAnimation = true, bool force = false)
    {
        if (list.Items.Count == 0)
        {
            return;
        }

        if (!force && !SpeechPreferences.LoadChatAutoScrollEnabled())
        {
            return;
        }

        if (AppServices.Speech.IsUserPaused && !force)
        {
            return;
        }

        var extrasSync = _extras.GetOrCreateValue(list);
        if (force)
        {
            extrasSync.UserScrolledAway = false;
        }
        else if (extrasSync.UserScrolledAway)
        {
            return;
        }

        try
        {
            // Layout is forced first so ScrollableHeight includes newly added items; a failure
            // here is swallowed and the jump still goes ahead.
            list.UpdateLayout();
        }
        catch
        {
            // ignore partial layout
        }

        var sv = FindVisualChild<ScrollViewer>(list);
        if (sv is not null)
        {
            try
            {
                sv.UpdateLayout();
            }
            catch
            {
                // ignore
            }

            // ScrollableHeight is the largest valid VerticalOffset, so moving there shows the end.
            var maxOffset = sv.ScrollableHeight;
            if (maxOffset > 0)
            {
                // Flagged so ViewChanged events raised by this jump do not count as a user scroll.
                // The flag stays set until the viewer reports the final view change of this jump.
                var needsMove = Math.Abs(maxOffset - sv.VerticalOffset) >= 0.01;
                var accepted = false;
                // The flag is raised only when a move is needed, because a viewer already at the
                // end reports no view change that would lower it.
                if (needsMove)
                {
                    BeginProgrammaticScroll(extrasSync, true);
                }

                try
                {
                    accepted = sv.ChangeView(null, maxOffset, null, disableAnimation: disableAnimation);
                }
                finally
                {
                    // A rejected ChangeView produces no view change, so the flag is lowered here
                    // right away.
                    if (needsMove && !accepted)
                    {
                        BeginProgrammaticScroll(extrasSync, false);
                    }
                }

                return;
            }

            // Reached when the content does not overflow the viewer; the else branch does the same
            // when no ScrollViewer is found.
            list.ScrollIntoView(list.Items[^1]);
        }
        else
        {
            list.ScrollIntoView(list.Items[^1]);
        }
    }

    private static void EnsureContentLayoutStickHooked(ListView list, ScrollExtras extras)
    {
        // Runs once for each list, guarded by the flag kept in that list's extras.
        if (extras.LayoutHooksInstalled)
        {
            return;
        }

        extras.LayoutHooksInstalled = true;
        list.SizeChanged += OnListViewportSizeChanged;
        // Binding is tried now and again on each Loaded, since the template's ScrollViewer may
        // appear only later or be replaced when the list reloads.
        TryBindScrollViewerToList();
        list.Loaded += (_, _) => TryBindScrollViewerToList();

        void TryBindScrollViewerToList()
        {
            var sv = FindVisualChild<ScrollViewer>(list);
            if (sv is null || ReferenceEquals(extras.BoundScrollViewer, sv))
            {
                return;
            }

            // Unhooks the old viewer before switching, so a replaced viewer no longer updates this
            // list's state.
            if (extras.BoundScrollViewer is not null && extras.ViewChangedHandler is not null)
            {
                extras.BoundScrollViewer.ViewChanged -= extras.ViewChangedHandler;
            }

            extras.BoundScrollViewer = sv;
            // The delegate is created once and reused, so the same instance can be removed from a
            // later viewer.
            extras.ViewChangedHandler ??= OnAnyScrollViewerChanged;
            sv.ViewChanged += extras.ViewChangedHandler;
        }

        void OnListViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (SpeechPreferences.LoadChatAutoScrollEnabled() == false)
            {
                return;
            }

            if (AppServices.Speech.IsUserPaused)
            {
                return;
            }

            if (extras.UserScrolledAway)
            {
                return;
            }

            if (list.Items.Count == 0)
            {
                return;
            }

            if (e.PreviousSize.Height <= 0 && e.NewSize.Height <= 0)
            {
                return;
            }

            // Follow the end only when the viewport did not shrink.
            if (e.NewSize.Height + 1 >= e.PreviousSize.Height)
            {
                // The 1 px tolerance lets a tiny shrink still follow: height 600 to 599.5 passes
                // because 599.5 + 1 >= 600, while 600 to 598 does not.
                ScrollToEnd(list, disableAnimation: true, force: false);
            }
        }

        void OnAnyScrollViewerChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            // While a programmatic jump is in flight, its events never touch UserScrolledAway; the
            // first non-intermediate change ends the jump and lowers the flag.
            if (extras.ProgrammaticScroll)
            {
                if (!e.IsIntermediate)
                {
                    BeginProgrammaticScroll(extras, false);
                }

                return;
            }

            if (extras.BoundScrollViewer is null)
            {
                return;
            }

            // Only view changes caused by the user reach this call and update the scrolled-away
            // mark.
            UpdateStickToBottomFromScrollViewer(extras, extras.BoundScrollViewer);
        }
    }

    /// <summary>
    /// A user scroll away from the end marks the list as scrolled away so scheduled scrolls stop; returning to the end clears it.
    /// </summary>
    private static void UpdateStickToBottomFromScrollViewer(ScrollExtras extras, ScrollViewer sv)
    {
        if (extras.ProgrammaticScroll)
        {
            return;
        }

        if (IsScrollViewerAtCanonicalBottom(sv))
        {
            extras.UserScrolledAway = false;
            return;
        }

        extras.UserScrolledAway = true;
    }

    /// <summary>True when the viewer has almost nothing to scroll or sits within StickToBottomPx of the end.</summary>
    private static bool IsScrollViewerAtCanonicalBottom(ScrollViewer sv)
    {
        // With ScrollableHeight 1000, offset 950 leaves 50 px, which is within 56 and counts as
        // bottom, while offset 900 leaves 100 and marks the list as scrolled away; content that
        // overflows by 8 px or less always counts as bottom.
        return sv.ScrollableHeight <= 8 || sv.ScrollableHeight - sv.VerticalOffset <= StickToBottomPx;
    }

    private static void BeginProgrammaticScroll(ScrollExtras extras, bool programmaticScroll)
    {
        extras.ProgrammaticScroll = programmaticScroll;
    }

    /// <summary>
    /// Pre-order depth-first search: each child is tested, then its subtree, before the next
    /// sibling; returns null when no T exists, such as before the template is applied.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
            {
                return t;
            }

            var deep = FindVisualChild<T>(child);
            if (deep is not null)
            {
                return deep;
            }
        }

        return default;
    }

    /// <summary>
    /// Scroll state for one list, shared by the schedule loop, ScrollToEnd and the size and
    /// view-change hooks.
    /// </summary>
    private sealed class ScrollExtras
    {
        /// <summary>
        /// Incremented atomically by ScheduleScrollToEnd and compared by running pass loops to
        /// detect a newer schedule.
        /// </summary>
        public int ScrollToken;
        public bool LayoutHooksInstalled;
        public ScrollViewer? BoundScrollViewer;
        public bool UserScrolledAway;
        /// <summary>
        /// True from the start of a ScrollToEnd jump until its final ViewChanged, so those events
        /// leave UserScrolledAway alone.
        /// </summary>
        public bool ProgrammaticScroll;
        public EventHandler<ScrollViewerViewChangedEventArgs>? ViewChangedHandler;
    }
}
