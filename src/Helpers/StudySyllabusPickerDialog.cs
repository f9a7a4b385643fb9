/*
 * Builds the syllabus list and shows it in a modal dialog. PopulateList fills a StackPanel with
 * one row per session point, marking completed and resume points. For StudyMaster or LearnLang
 * routes it adds a certification button whose label and enabled state depend on completion and on
 * a cached certificate. ShowAsync hosts that list in a scrolling ContentDialog, wires the
 * callbacks to record the choice and hide the dialog, and returns the choice.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// Result of ShowAsync: TopicIndex is null unless a topic row was clicked, and both members stay
/// null/false when the dialog is closed with Cancel.
/// </summary>
public sealed class SyllabusPickerResult
{
    public int? TopicIndex { get; init; }
    public bool OpenCertification { get; init; }
}

/// <summary>Generic syllabus selector for StudyMaster, LearnLang, and My Book sessions.</summary>
public static class StudySyllabusPickerDialog
{
    /// <summary>
    /// Fixed near-black label and light-grey row colors, shared by every list built here.
    /// </summary>
    private static readonly SolidColorBrush LabelBrush = new(Windows.UI.Color.FromArgb(255, 17, 24, 39));
    private static readonly SolidColorBrush RowBackground = new(Windows.UI.Color.FromArgb(255, 243, 244, 246));
    private static readonly SolidColorBrush RowBorder = new(Windows.UI.Color.FromArgb(40, 0, 0, 0));

    public static void PopulateList(
        StudySession session,
        StackPanel target,
        Action<int> onTopicClick,
        Action onOpenCertification)
    {
        // Clearing first lets the same panel be repopulated after progress changes without
        // duplicating rows.
        target.Children.Clear();
        var accent = ToolTheme.CtaBrush(session.ApiTool ?? "StudyMaster");
        for (var i = 0; i < session.Points.Count; i++)
        {
            // The per-iteration copy is needed because a for-loop variable is shared across
            // iterations; capturing i directly would make every row report Points.Count.
            var index = i;
            var point = session.Points[i];
            var done = session.CompletedPointIndices.Contains(index);
            var label = $"{point.Chapter} → {point.SubPoint}";
            if (done)
            {
                label = "✓ " + label;
            }

            var isResume = session.ResumePointIndex == index;
            var row = ToolButtonFactory.SyllabusRow(
                label,
                isResume,
                done,
                accent,
                (_, _) => onTopicClick(index));
            target.Children.Add(row);
        }

        if (session.Points.Count == 0)
        {
            target.Children.Add(new TextBlock
            {
                Text = "No syllabus topics in this session yet.",
                Foreground = LabelBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 8, 4, 8)
            });
        }

        // Only these two routes get the certification button, and the comparison here is exact and
        // case-sensitive.
        if (session.ToolRouteId is "study_master" or "learn_lang")
        {
            var courseType = session.ToolRouteId == "learn_lang"
                ? "LearnLang"
                : "StudyMaster";
            var allCount = session.Points.Count;
            var doneCount = session.CompletedPointIndices.Count;
            // Every index from 0 to Count-1 must be completed, and an empty syllabus never counts
            // as complete. With 5 points and 3 done, the label reads "Complete all 5 topics (3/5
            // done) to unlock" and the button is disabled.
            var allComplete = allCount > 0 && Enumerable.Range(0, allCount)
                .All(i => session.CompletedPointIndices.Contains(i));
            var cachedCert = CertificateStore.GetCached(courseType, session.Id);
            var hasCert = cachedCert != null;
            var certLabel = hasCert
                ? "Certificate earned — " + cachedCert!.CertificateId
                : allComplete
                    ? "All topics done — tap to get your certificate"
                    : $"Complete all {allCount} topics ({doneCount}/{allCount} done) to unlock";
            // The button is enabled once a certificate is cached or every topic is done, so an
            // earned certificate stays reachable.
            var certButton = new Button
            {
                Content = "Certification — " + certLabel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 8, 0, 0),
                Background = RowBackground,
                Foreground = LabelBrush,
                BorderBrush = RowBorder,
                BorderThickness = new Thickness(1),
                IsEnabled = hasCert || allComplete
            };
            // If the app defines the ToolSyllabusRowButton style, it replaces the default
            // template, but the brushes and layout set above still win as local values.
            if (Application.Current.Resources.TryGetValue("ToolSyllabusRowButton", out var certRowStyle) &&
                certRowStyle is Style adaptiveRowStyle)
            {
                certButton.Style = adaptiveRowStyle;
            }

            certButton.Click += (_, _) => onOpenCertification();
            target.Children.Add(certButton);
        }
    }

    public static async Task<SyllabusPickerResult> ShowAsync(StudySession session, XamlRoot xamlRoot)
    {
        // The row and certificate callbacks set these locals before hiding the dialog. They are
        // the only source of the result, which is why the dialog's own return value is discarded.
        int? pickedIndex = null;
        var openCert = false;
        var panel = new StackPanel { Spacing = 6 };
        var scroll = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var dialog = new ContentDialog
        {
            Title = "Syllabus",
            Content = scroll,
            CloseButtonText = "Cancel",
            XamlRoot = xamlRoot
        };

        // The list is built before the dialog is shown, and both callbacks capture dialog, so a
        // click closes it directly.
        PopulateList(
            session,
            panel,
            index =>
            {
                pickedIndex = index;
                dialog.Hide();
            },
            () =>
            {
                openCert = true;
                dialog.Hide();
            });

        _ = await ContentDialogGate.ShowAsync(dialog);
        return new SyllabusPickerResult { TopicIndex = pickedIndex, OpenCertification = openCert };
    }
}
