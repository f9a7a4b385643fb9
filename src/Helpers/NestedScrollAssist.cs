/*
 * Walks a visual tree and sets up its scroll viewers. Vertical-only viewers get page-scroll
 * settings, and wheel handlers go on the viewer, its content and selected child panels and
 * buttons. Horizontal-only viewers become strips that keep horizontal wheel input and pass
 * vertical wheel input to the nearest vertical ancestor. Every handler turns MouseWheelDelta into
 * a clamped target offset and calls ChangeView, and it marks the event handled only when the
 * offset really moves. Weak tables record what is already wired, so repeated calls never attach
 * twice, and anything inside lists, combo boxes, navigation views, text inputs or items repeaters
 * is skipped.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace BellaLio.App.Helpers;

/// <summary>
/// Routes mouse-wheel input between nested ScrollViewers. When the pointer is over an inner
/// scroller, the wheel delta is applied to the nearest ancestor vertical ScrollViewer directly.
/// </summary>
public static class NestedScrollAssist
{
    /// <summary>
    /// This single shared value is stored in every table below, where only the presence of a key
    /// matters.
    /// </summary>
    private static readonly object PresentMarker = new();
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so these records do not keep elements alive, and
    /// each table guards one kind of attachment.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, object> AttachedHorizontal = new();
    private static readonly ConditionalWeakTable<ScrollViewer, object> AttachedVertical = new();
    private static readonly ConditionalWeakTable<UIElement, object> AttachedContentGuards = new();
    /// <summary>
    /// The child-panel wheel guards and AttachEditorWheelToParent share this table, so an element
    /// wired by one of them is skipped by the other.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, object> AttachedInteractiveGuards = new();
    private static readonly ConditionalWeakTable<UIElement, object> AttachedManipulationGuards = new();

    public static void AttachHorizontalStrip(ScrollViewer horizontal)
    {
        // Returns early if the viewer is already attached or sits inside a nested scrolling host,
        // so calling again changes nothing.
        if (AttachedHorizontal.TryGetValue(horizontal, out _) || IsEmbeddedInNestedScrollingHost(horizontal))
            return;
        AttachedHorizontal.Add(horizontal, PresentMarker);
        // Vertical scrolling is switched off, so the strip only pans sideways and its vertical
        // wheel input is handled by OnHorizontalStripPointerWheel.
        horizontal.VerticalScrollMode = ScrollMode.Disabled;
        horizontal.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        horizontal.HorizontalScrollMode = ScrollMode.Enabled;
        horizontal.IsScrollInertiaEnabled = true;
        horizontal.IsHorizontalRailEnabled = true;
        // A scrollbar is shown only when it was Disabled, and an explicit Visible or Hidden
        // setting is kept.
        if (horizontal.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled)
            horizontal.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        try
        {
            // With handledEventsToo the handler still runs after the strip's own scrolling has
            // marked the wheel event handled; the fallback subscription below does not get such
            // events.
            horizontal.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnHorizontalStripPointerWheel), handledEventsToo: true);
        }
        catch
        {
            horizontal.PointerWheelChanged += OnHorizontalStripPointerWheel;
        }
    }

    private static void OnHorizontalStripPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not ScrollViewer strip)
            return;
        var props = e.GetCurrentPoint(strip).Properties;
        var wd = props.MouseWheelDelta;
        if (wd == 0)
            return;
        if (props.IsHorizontalMouseWheel)
        {
            if (strip.ScrollableWidth > 0)
            {
                // A horizontal wheel delta is added straight to the offset; for example offset
                // 100, delta 120 and scrollable width 150 give a target of 150.
                var horizontalTarget = Math.Clamp(strip.HorizontalOffset + wd, 0, strip.ScrollableWidth);
                strip.ChangeView(horizontalTarget, null, null, disableAnimation: false);
                e.Handled = true;
            }
            // Horizontal wheel input stays with the strip whether or not it could move, and it is
            // never passed to a parent.
            return;
        }

        var parent = FindNearestScrollViewerAncestor(strip);
        if (parent == null || parent.ScrollableHeight <= 0)
            return;
        if (IsEmbeddedInNestedScrollingHost(parent))
            return;
        var current = parent.VerticalOffset;
        // Forward wheel rotation gives a positive delta, so subtracting it scrolls up; for example
        // offset 300 with delta 120 gives 180, and offset 50 clamps to 0.
        var target = Math.Clamp(current - wd, 0, parent.ScrollableHeight);
        // When clamping leaves the offset unchanged, as at an edge, the event stays unhandled so
        // other handlers can still react.
        if (Math.Abs(target - current) < 0.01)
            return;

        parent.ChangeView(null, target, null, disableAnimation: false);
        e.Handled = true;
    }

    public static void ConfigureScrollChains(DependencyObject root)
    {
        if (root == null)
            return;
        // Visits the root and every descendant, and a viewer with both axes enabled or both
        // disabled is left untouched.
        ForAllScrollViewers(root, static sv =>
        {
            if (IsEmbeddedInNestedScrollingHost(sv))
                return;
            if (sv.VerticalScrollMode != ScrollMode.Disabled && sv.HorizontalScrollMode == ScrollMode.Disabled)
            {
                ConfigureVerticalPageScroll(sv);
                EnableReliableWheelScroll(sv);
            }
            else if (sv.VerticalScrollMode == ScrollMode.Disabled && sv.HorizontalScrollMode != ScrollMode.Disabled)
                AttachHorizontalStrip(sv);
        });
    }

    public static void ConfigureVerticalPageScroll(ScrollViewer vertical)
    {
        if (IsEmbeddedInNestedScrollingHost(vertical))
            return;
        // The vertical rail limits panning to one axis, System manipulation leaves touch handling
        // to the platform, and zoom is turned off.
        vertical.IsScrollInertiaEnabled = true;
        vertical.IsVerticalRailEnabled = true;
        vertical.IsHorizontalRailEnabled = false;
        vertical.ManipulationMode = ManipulationModes.System;
        if (vertical.ZoomMode != ZoomMode.Disabled)
            vertical.ZoomMode = ZoomMode.Disabled;
    }

    /// <summary>
    /// WinUI's mouse wheel support is comparatively fragile. Apply wheel deltas
    /// on the viewer and on its content tree entry points so the pointer can
    /// hit-test either the viewer itself or any borders/panels inside it.
    /// </summary>
    public static void EnableReliableWheelScroll(ScrollViewer vertical)
    {
        // These checks come before the marker is recorded, so a viewer turned away here can still
        // be wired by a later call.
        if (vertical.VerticalScrollMode == ScrollMode.Disabled || IsEmbeddedInNestedScrollingHost(vertical))
            return;
        if (AttachedVertical.TryGetValue(vertical, out _))
            return;
        AttachedVertical.Add(vertical, PresentMarker);
        // One delegate is created per viewer and shared by the viewer, its content and its
        // children, so every one of these hooks scrolls this same viewer.
        var handler = new PointerEventHandler((_, e) => OnVerticalViewerWheel(vertical, e));
        try
        {
            vertical.AddHandler(UIElement.PointerWheelChangedEvent, handler, handledEventsToo: true);
            // The guards are applied now and again on Loaded, because the content's visual
            // children may not be present yet; the guard tables stop duplicates.
            ApplyInteractiveWheelGuards(vertical, handler);
            vertical.Loaded += (_, _) => ApplyInteractiveWheelGuards(vertical, handler);
            ConfigureInteractiveScrollChain(vertical);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-apply wheel guards after the UI tree changes.
    /// </summary>
    public static void RefreshInteractiveScrollHooks(ScrollViewer vertical)
    {
        if (vertical.VerticalScrollMode == ScrollMode.Disabled || IsEmbeddedInNestedScrollingHost(vertical))
            return;
        Microsoft.UI.Xaml.Input.PointerEventHandler handler;
        // A viewer that was never wired gets the full setup instead of a refresh.
        if (!AttachedVertical.TryGetValue(vertical, out _))
        {
            EnableReliableWheelScroll(vertical);
            return;
        }
        // A fresh delegate is made, but only elements not yet in AttachedInteractiveGuards receive
        // it, so guarded elements keep their earlier handler.
        handler = new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) => OnVerticalViewerWheel(vertical, e));
        try
        {
            AttachWheelGuardsToFrameworkElements(vertical, handler);
            ConfigureInteractiveScrollChain(vertical);
        }
        catch (Exception)
        {
            // Ignore.
        }
    }

    private static void OnVerticalViewerWheel(ScrollViewer d, PointerRoutedEventArgs e)
    {
        // The same delegate runs on the viewer, its content and its children with
        // handledEventsToo, so once one of them moves the viewer and marks the event handled, the
        // rest stop here and a single notch scrolls once.
        if (e.Handled)
            return;

        double wheelScrollUpDelta;
        if (!TryReadVerticalWheelScrollDelta(e, d, out wheelScrollUpDelta))
            return;

        if (d.ScrollableHeight <= 0)
            return;

        var current = d.VerticalOffset;
        // Worked example: offset 500 and delta -120 on a wheel-down notch give a target of 620,
        // clamped to ScrollableHeight.
        var target = Math.Clamp(current - wheelScrollUpDelta, 0, d.ScrollableHeight);
        if (Math.Abs(target - current) < 0.01)
            return;

        d.ChangeView(null, target, null, disableAnimation: false);
        e.Handled = true;
    }

    /// <summary>
    /// Returns false for a horizontal wheel or a zero delta; otherwise the raw delta is passed
    /// through unscaled, so a standard 120 notch moves 120 pixels.
    /// </summary>
    private static bool TryReadVerticalWheelScrollDelta(PointerRoutedEventArgs e, UIElement source, out double wheelScrollUpDelta)
    {
        wheelScrollUpDelta = 0;
        var pp = e.GetCurrentPoint(source).Properties;
        if (pp.IsHorizontalMouseWheel)
            return false;
        var raw = pp.MouseWheelDelta;
        if (raw == 0)
            return false;
        wheelScrollUpDelta = raw;
        return true;
    }

    private static void ApplyInteractiveWheelGuards(ScrollViewer d, Microsoft.UI.Xaml.Input.PointerEventHandler handler)
    {
        ApplyWheelGuardToScrollContent(d, handler);
        AttachWheelGuardsToFrameworkElements(d, handler);
    }

    private static void ApplyWheelGuardToScrollContent(ScrollViewer d, Microsoft.UI.Xaml.Input.PointerEventHandler handler)
    {
        // Only the direct Content gets this guard here; deeper elements are handled by
        // AttachWheelGuardsToFrameworkElements.
        if (d.Content is not UIElement uie)
            return;
        if (AttachedContentGuards.TryGetValue(uie, out _))
            return;
        AttachedContentGuards.Add(uie, PresentMarker);
        uie.AddHandler(UIElement.PointerWheelChangedEvent, handler, handledEventsToo: true);
    }

    private static void AttachWheelGuardsToFrameworkElements(ScrollViewer d, Microsoft.UI.Xaml.Input.PointerEventHandler handler)
    {
        if (d.Content is not DependencyObject root)
            return;
        // The walk includes the content root itself as well as every descendant element.
        ForAllUIElements(root, child =>
        {
            if (AttachedInteractiveGuards.TryGetValue(child, out _))
                return;
            if (IsEmbeddedInNestedScrollingHost(child))
                return;
            // Elements inside a nested vertical scroller are left to that scroller.
            if (FindNearestScrollViewerAncestor(child) is { } owner && !ReferenceEquals(owner, d)
                && owner.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                return;
            if (!IsFrameworkWheelTarget(child))
                return;
            // The marker is recorded before AddHandler, so an element whose handler failed to
            // attach is not tried again.
            AttachedInteractiveGuards.Add(child, PresentMarker);
            try
            {
                child.AddHandler(UIElement.PointerWheelChangedEvent, handler, handledEventsToo: true);
            }
            catch (Exception)
            {
            }
        });
    }

    private static void ConfigureInteractiveScrollChain(ScrollViewer d)
    {
        if (d.Content is not DependencyObject root)
            return;
        // This uses a separate table from the wheel guards because it does not skip elements owned
        // by nested scrollers, so every matching element gets System manipulation.
        ForAllUIElements(root, static child =>
        {
            if (AttachedManipulationGuards.TryGetValue(child, out _))
                return;
            if (IsEmbeddedInNestedScrollingHost(child))
                return;
            if (!IsFrameworkWheelTarget(child))
                return;
            AttachedManipulationGuards.Add(child, PresentMarker);
            child.ManipulationMode = ManipulationModes.System;
        });
    }

    /// <summary>
    /// The is-pattern is a type test, so derived types match too, while text inputs and other
    /// controls are left out.
    /// </summary>
    private static bool IsFrameworkWheelTarget(UIElement child) =>
        child is Button or Microsoft.UI.Xaml.Controls.Primitives.ToggleButton or HyperlinkButton or Microsoft.UI.Xaml.Controls.Primitives.RepeatButton
            or Microsoft.UI.Xaml.Controls.Border or Grid or StackPanel or Canvas or Microsoft.UI.Xaml.Controls.Image
            or UserControl;

    /// <summary>
    /// Gives the same result as FindNearestScrollViewerAncestor and is exposed for callers outside
    /// this class.
    /// </summary>
    public static ScrollViewer? FindParentVerticalScrollViewer(DependencyObject start) =>
        FindNearestScrollViewerAncestor(start);

    /// <summary>
    /// Forwards wheel input from a multi-line TextBox to the nearest vertical ScrollViewer
    /// ancestor once the editor's own content has reached its scroll edge.
    /// </summary>
    public static void AttachEditorWheelToParent(TextBox editor)
    {
        // The editor is registered in the shared interactive-guard table, so it is wired only
        // once.
        if (AttachedInteractiveGuards.TryGetValue(editor, out _))
            return;
        AttachedInteractiveGuards.Add(editor, PresentMarker);
        var handler = new PointerEventHandler(OnEditorPointerWheel);
        try
        {
            editor.AddHandler(UIElement.PointerWheelChangedEvent, handler, handledEventsToo: true);
        }
        catch (Exception)
        {
            // Ignore.
        }
    }

    /// <summary>
    /// Searches depth-first, children before siblings, and returns the first ScrollViewer below the
    /// node, never the node itself, or null if there is none.
    /// </summary>
    private static ScrollViewer? FindScrollViewerInVisualTree(DependencyObject? node)
    {
        if (node == null)
            return null;

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is ScrollViewer sv)
                return sv;

            var nested = FindScrollViewerInVisualTree(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    private static void OnEditorPointerWheel(object? sender, PointerRoutedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        var pp = e.GetCurrentPoint(box).Properties;
        if (pp.IsHorizontalMouseWheel)
            return;
        var raw = pp.MouseWheelDelta;
        if (raw == 0)
            return;

        var parent = FindNearestScrollViewerAncestor(box);
        if (parent == null || parent.ScrollableHeight <= 0)
            return;
        var inner = FindScrollViewerInVisualTree(box);
        // A ScrollableHeight over 8 pixels counts as real overflow; otherwise the editor is
        // treated as not scrolling and every wheel notch goes to the parent.
        if (inner != null && inner.ScrollableHeight > 8)
        {
            const double eps = 1.0;
            var atTop = inner.VerticalOffset <= eps;
            var atBottom = inner.ScrollableHeight - inner.VerticalOffset <= eps;
            var wantScrollUpContent = raw < 0;
            var wantScrollDownContent = raw > 0;
            // Since && binds before ||, a negative delta is left to the editor until it is within
            // 1 pixel of its bottom, and a positive delta until it is within 1 pixel of its top;
            // for example inner offset 40 of 200 with delta -120 returns here.
            if (wantScrollUpContent && !atBottom || wantScrollDownContent && !atTop)
                return;
        }
        var current = parent.VerticalOffset;
        var target = Math.Clamp(current - raw, 0, parent.ScrollableHeight);
        if (Math.Abs(target - current) < 0.01)
            return;

        parent.ChangeView(null, target, null, disableAnimation: false);
        e.Handled = true;
    }

    private static bool IsEmbeddedInNestedScrollingHost(DependencyObject d)
    {
        // The walk starts at d itself, so d being one of these controls also counts.
        for (var p = d; p != null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is ListView or ListBox or GridView or ComboBox or NavigationView
                or TextBox or PasswordBox or NumberBox or AutoSuggestBox or ItemsRepeater)
                return true;
        }
        return false;
    }

    private static bool IsEmbeddedInTextEntryScrollChain(ScrollViewer d)
    {
        // The walk starts at d's parent and looks only for text-entry controls and ComboBox.
        for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is TextBox or PasswordBox or NumberBox or AutoSuggestBox or ComboBox)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The walk starts at the parent, skips viewers whose vertical mode is Disabled, and also skips
    /// viewers inside text-entry controls, so an editor's internal scroller is passed over; it
    /// returns null when nothing matches.
    /// </summary>
    private static ScrollViewer? FindNearestScrollViewerAncestor(DependencyObject child)
    {
        var cur = VisualTreeHelper.GetParent(child);
        while (cur != null)
        {
            if (cur is ScrollViewer sv && sv.VerticalScrollMode != ScrollMode.Disabled)
            {
                if (IsEmbeddedInTextEntryScrollChain(sv))
                    cur = VisualTreeHelper.GetParent(cur);
                else
                    return sv;
            }
            else
                cur = VisualTreeHelper.GetParent(cur);
        }
        return null;
    }

    /// <summary>
    /// Recurses depth-first from the node, children before siblings, going one stack frame deeper
    /// for each tree level; ForAllUIElements below walks the same way.
    /// </summary>
    private static void ForAllScrollViewers(DependencyObject node, Action<ScrollViewer> visit)
    {
        if (node is ScrollViewer sv)
            visit(sv);
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
            ForAllScrollViewers(VisualTreeHelper.GetChild(node, i), visit);
    }

    private static void ForAllUIElements(DependencyObject node, Action<UIElement> visit)
    {
        if (node is UIElement uie)
            visit(uie);
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
            ForAllUIElements(VisualTreeHelper.GetChild(node, i), visit);
    }
}
