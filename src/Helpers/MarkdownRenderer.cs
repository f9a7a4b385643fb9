/*
 * Turns a markdown string into WinUI blocks inside a RichTextBlock, replacing whatever it held.
 * Render wraps RenderCore in a fallback that shows the raw text, or an empty control, if building
 * fails. RenderCore normalizes the input per display mode, finds fenced code, pipe tables and tree
 * diagrams by character offset, sorts them by start and walks the text once: gaps go through the
 * line-by-line block pass, and each special block becomes a bordered, scrollable element hosted in
 * an InlineUIContainer. Inside paragraphs, AppendInline splits on backticks for code spans and
 * RenderInner recursively applies bold, italic, strikethrough and underline to runs. The
 * study-lesson flag selects another normalizer and larger spacing and font sizes.
 */
using System.Text.RegularExpressions;
using BellaLio.App.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace BellaLio.App.Helpers;

/// <summary>
/// Renders a useful subset of Markdown into a WinUI <see cref="RichTextBlock"/>.
/// Supported constructs: ATX headings (#–######), bullet/numbered lists, fenced
/// code blocks, tables, blockquotes, horizontal rules, tree diagrams and inline
/// **bold**, *italic*, ~~strikethrough~~, &lt;u&gt;underline&lt;/u&gt; and `code`.
/// Nothing here mutates global state — call <see cref="Render"/> again to repaint.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Group 1 is the info string after the opening backticks (no newline or backtick allowed),
    /// group 2 is the body matched lazily up to the next triple backtick, so an unclosed fence
    /// never matches and stays in the plain-text pass.
    /// </summary>
    private static readonly Regex CodeFenceRegex = new("```([^\\n`]*)\\s*\\n?([\\s\\S]*?)```", RegexOptions.Compiled);
    /// <summary>
    /// One or more digits, then '.' or ')', then whitespace: "3) step" matches, "3.5 kg" does not.
    /// </summary>
    private static readonly Regex OrderedListRegex = new(@"^\d+[.)]\s", RegexOptions.Compiled);
    /// <summary>
    /// Matches one to six leading hashes plus any spaces; no space is required, so "#tag" counts as
    /// a level-1 heading. The same pattern strips the prefix from heading content.
    /// </summary>
    private static readonly Regex HeadingRegex = new(@"^#{1,6}\s*", RegexOptions.Compiled);
    /// <summary>
    /// Three or more of one character with nothing but trailing space; spaced forms such as "* * *"
    /// are not rules here.
    /// </summary>
    private static readonly Regex HorizontalRuleRegex = new(@"^(\*{3,}|-{3,}|_{3,})\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Clears <paramref name="target"/> and completely repaints it with markdown.
    /// </summary>
    public static void Render(RichTextBlock target, string? markdown, MarkdownDisplayMode mode, Brush? textBrush = null)
    {
        // Three-stage fallback: full render, then the unparsed markdown as one plain run, then
        // just an emptied control, so a bad input never escapes as an exception to the caller.
        try
        {
            RenderCore(target, markdown, mode, textBrush);
        }
        catch
        {
            try
            {
                target.Blocks.Clear();
                // Resolving the theme brush can itself throw, which is why this recovery sits in
                // its own try.
                var brush = textBrush ?? (Brush)Application.Current.Resources["PrimaryTextBrush"];
                var p = new Paragraph();
                p.Inlines.Add(new Run { Text = markdown ?? "", Foreground = brush });
                target.Blocks.Add(p);
            }
            catch
            {
                try
                {
                    target.Blocks.Clear();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Normalises input markdown according to display mode — picks the right cleanup pipeline.
    /// </summary>
    public static string NormalizeInput(string? markdown, MarkdownDisplayMode mode)
    {
        // Null becomes empty so every mode's cleanup receives a string.
        var text = markdown ?? "";
        return mode switch
        {
            MarkdownDisplayMode.StudyLesson => ChatMarkdownUtils.CleanupStudyLessonMarkdown(text),
            MarkdownDisplayMode.AssistantChat => ChatMarkdownUtils.PreprocessAssistantMarkdown(text),
            _ => text.Replace("\r\n", "\n").Replace('\r', '\n')
        };
    }

    /// <summary>
    /// All offsets computed here refer to the normalized string, not the original markdown, so
    /// normalization must run before any detection.
    /// </summary>
    private static void RenderCore(RichTextBlock target, string? markdown, MarkdownDisplayMode mode, Brush? textBrush)
    {
        target.Blocks.Clear();

        var input = NormalizeInput(markdown, mode);
        if (string.IsNullOrWhiteSpace(input))
        {
            // An empty paragraph keeps the control non-empty so its layout does not collapse.
            target.Blocks.Add(new Paragraph());
            return;
        }

        var brush = textBrush ?? (Brush)Application.Current.Resources["PrimaryTextBrush"];
        bool studyLesson = mode == MarkdownDisplayMode.StudyLesson;

        // Gather candidates: fenced code blocks first.
        var codeMatches = CodeFenceRegex.Matches(input).Cast<Match>().ToList();
        // Ranges are half-open [Index, Index+Length), matching how tables and trees are later
        // tested against them.
        var fenceRanges = codeMatches.Select(m => new Range(m.Index, m.Index + m.Length)).ToList();

        // Then tables (skip those lying inside code blocks).
        var tableCandidates = DetectTableCandidates(input)
            .Where(t => !fenceRanges.Any(r => t.Start >= r.Start.Value && t.End <= r.End.Value))
            .ToList();

        // Then tree diagrams outside code blocks and tables.
        var treeCandidates = DetectTreeBlocks(input, fenceRanges, tableCandidates);

        // No special blocks: plain block pass.
        if (!codeMatches.Any() && !tableCandidates.Any() && !treeCandidates.Any())
        {
            // Fast path: with no code, table or tree blocks the whole text goes through the line
            // pass in one call.
            AppendMarkdownToBlocks(target, input, brush, studyLesson);
            return;
        }

        // Each entry keeps its start offset, a kind tag and the original match or candidate so the
        // switch below can cast back to the right type.
        var allRanges = new List<(int start, string kind, object data)>();
        foreach (var m in codeMatches) allRanges.Add((m.Index, "code", m));
        foreach (var m in tableCandidates) allRanges.Add((m.Start, "table", m));
        foreach (var m in treeCandidates) allRanges.Add((m.Start, "tree", m));

        // Sorting by start lets one forward cursor cut the input into plain gaps and special
        // blocks in reading order.
        allRanges.Sort((a, b) => a.start.CompareTo(b.start));

        // pos is the first offset not yet rendered; each special block moves it to that block's
        // end.
        int pos = 0;
        foreach (var (start, kind, data) in allRanges)
        {
            int sliceStart = kind switch
            {
                "code" => ((Match)data).Index,
                "table" => ((MarkdownBlockCandidate)data).Start,
                "tree" => ((MarkdownBlockCandidate)data).Start,
                _ => 0
            };

            // When an earlier block already ran past this start, the gap is skipped instead of
            // slicing backwards.
            if (sliceStart > pos)
            {
                var text = input[pos..sliceStart];
                if (!string.IsNullOrWhiteSpace(text))
                    AppendMarkdownToBlocks(target, text, brush, studyLesson);
            }

            switch (kind)
            {
                case "code":
                    var cm = (Match)data;
                    var lang = cm.Groups[1].Value.Trim();
                    // Leading newlines left after the info string and all trailing whitespace are
                    // dropped, so "```js\n\nx\n```" renders just "x".
                    var code = cm.Groups[2].Value.TrimStart('\n').TrimEnd();
                    target.Blocks.Add(FencedCodeBlock(lang, code, brush));
                    pos = cm.Index + cm.Length;
                    break;

                case "table":
                    var md = (MarkdownBlockCandidate)data;
                    var raw = md.Text;
                    // GFM parsing is tried first, then tab or multi-space columns; if both return
                    // null the raw table text falls back to ordinary lines.
                    var actionTable = TryParseGfmTable(raw) ?? TryParseRowSeparatedTable(raw);
                    if (actionTable != null)
                        target.Blocks.Add(GridTable(actionTable, brush));
                    else
                        AppendMarkdownToBlocks(target, raw, brush, studyLesson);
                    pos = md.End;
                    break;

                case "tree":
                    var tree = (MarkdownBlockCandidate)data;
                    target.Blocks.Add(TreeBlock(tree.Text.TrimEnd(), brush));
                    pos = tree.End;
                    break;
            }
        }

        // Text after the last special block would otherwise never be shown.
        if (pos < input.Length)
        {
            var tail = input[pos..];
            if (!string.IsNullOrWhiteSpace(tail))
                AppendMarkdownToBlocks(target, tail, brush, studyLesson);
        }
    }

    // ── Block-level pass (lists, headings, etc.) ──────────────────────────

    private static void AppendMarkdownToBlocks(RichTextBlock target, string text, Brush textBrush, bool studyLesson = false)
    {
        // Study-lesson mode uses roomier margins, an 18px list indent and a 16.5 body size; chat
        // mode is tighter at 15.
        int outerGap = studyLesson ? 14 : 6;
        int innerGap = studyLesson ? 12 : 4;
        int afterHeadingGap = studyLesson ? 16 : 8;
        int listGap = studyLesson ? 8 : 4;
        int bulletIndent = studyLesson ? 18 : 0;
        double bodySize = studyLesson ? 16.5 : 15;
        // Each source line becomes exactly one block; there is no paragraph merging, so
        // soft-wrapped prose keeps its line breaks.
        var lines = text.Replace("\r\n", "\n").Split('\n');

        foreach (var raw in lines)
        {
            var line = raw.Trim();

            // Blank lines become empty spacer paragraphs whose bottom margin sets the gap between
            // sections.
            if (line.Length == 0)
            {
                target.Blocks.Add(new Paragraph { Margin = new Thickness(0, 0, 0, outerGap) });
                continue;
            }

            // Checked before bullets and bold titles so "***" or "---" renders as a rule rather
            // than a list item or empty title.
            if (HorizontalRuleRegex.IsMatch(line))
            {
                target.Blocks.Add(MakeHorizontalRule());
                continue;
            }

            var para = new Paragraph { Margin = new Thickness(0, 0, 0, innerGap) };

            // Every line starting with '>' becomes its own bordered quote; consecutive quote lines
            // are not joined.
            if (line.StartsWith('>'))
            {
                target.Blocks.Add(MakeBlockquote(line, textBrush));
                continue;
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // The bullet glyph is drawn at 85% opacity of the text colour, then the item text
                // gets full inline markdown.
                para.Margin = new Thickness(bulletIndent, 0, 0, listGap);
                AppendInline(para, "•  ", bodySize, Microsoft.UI.Text.FontWeights.Normal,
                    ScaleBrush(textBrush, 0.85));
                AppendInline(para, line[2..], textBrush, bodySize);
            }
            else if (line.StartsWith("**") && line.EndsWith("**") && line.Length > 4
                     && line.Count(c => c == '*') == 4)
            {
                // A line that is only bold text, exactly four asterisks in total, is treated as a
                // section title: "**Key points**" becomes "Key points" at size 20 (19 in study
                // mode).
                var innerTitle = line[2..^2].Trim();
                // Lines StudyLessonDisplayFilters.IsModeBannerLine accepts are skipped entirely,
                // with no block added, in every mode.
                if (StudyLessonDisplayFilters.IsModeBannerLine(innerTitle))
                    continue;
                para.Margin = new Thickness(0, studyLesson ? 10 : 0, 0, afterHeadingGap);
                AppendInline(para, innerTitle, studyLesson ? 19 : 20, Microsoft.UI.Text.FontWeights.SemiBold,
                    textBrush);
            }
            else if (HeadingRegex.IsMatch(line))
            {
                // Level is the count of leading hashes clamped to 1–6, so "####### x" still
                // renders as level 6.
                int level = line.TakeWhile(c => c == '#').Count();
                level = Math.Clamp(level, 1, 6);
                // Surrounding asterisks are trimmed after the hashes so "## **Intro**" shows plain
                // "Intro".
                var content = HeadingRegex.Replace(line, "").Trim().Trim('*').Trim();
                if (StudyLessonDisplayFilters.IsModeBannerLine(content))
                    continue;
                // Each level shrinks the size by 1.5: level 3 gives 22 − 3 = 19 in chat mode and
                // 20.5 − 3 = 17.5 in study mode.
                double size = (studyLesson ? 20.5 : 22) - (level - 1) * 1.5;
                para.Margin = new Thickness(0, studyLesson ? 14 : 0, 0, afterHeadingGap);
                AppendInline(para, content, size, Microsoft.UI.Text.FontWeights.SemiBold, textBrush);
            }
            else if (OrderedListRegex.IsMatch(line))
            {
                // The number is re-parsed to rebuild the marker, so "2) item" is displayed as "2.
                // item" in semibold.
                para.Margin = new Thickness(bulletIndent, 0, 0, listGap);
                var mm = Regex.Match(line, @"^(\d+)[.)]\s");
                if (mm.Success)
                {
                    AppendInline(para, mm.Groups[1].Value + ".  ", bodySize, Microsoft.UI.Text.FontWeights.SemiBold,
                        ScaleBrush(textBrush, 0.9));
                    AppendInline(para, line[(mm.Index + mm.Length)..], textBrush, bodySize);
                }
                else
                {
                    AppendInline(para, raw, textBrush, bodySize);
                }
            }
            else
            {
                // The untrimmed line is passed, so leading indentation of plain text survives into
                // the run.
                AppendInline(para, raw, textBrush, bodySize);
            }

            target.Blocks.Add(para);
        }
    }

    private static Block MakeHorizontalRule()
    {
        // A 1px border inside an InlineUIContainer draws the rule; a RichTextBlock only holds
        // paragraphs, so UI elements must be wrapped this way.
        var line = new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(60, 128, 128, 128)),
            Margin = new Thickness(0, 8, 0, 8)
        };
        var p = new Paragraph();
        p.Inlines.Add(new InlineUIContainer { Child = line });
        return p;
    }

    /// <summary>
    /// Block-level blockquote rendered as an inner RichTextBlock so inline markdown
    /// (bold, italic, code) is preserved.
    /// </summary>
    private static Block MakeBlockquote(string raw, Brush textBrush)
    {
        // Strip leading '>' characters and optional space.
        var text = raw.TrimStart('>').TrimStart();
        while (text.StartsWith('>')) text = text[1..].TrimStart();

        // A nested RichTextBlock keeps the quote's inline formatting while letting the border give
        // it a side bar and padding; hit testing is off on the inner text.
        var innerBlock = new RichTextBlock
        {
            IsHitTestVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        var para = new Paragraph();
        AppendInline(para, text, textBrush);
        innerBlock.Blocks.Add(para);

        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(120, 59, 130, 246)),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 59, 130, 246)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 4, 0, 8),
            Child = innerBlock
        };

        var wrapper = new Paragraph { Margin = new Thickness(0) };
        wrapper.Inlines.Add(new InlineUIContainer { Child = border });
        return wrapper;
    }

    // ── Code blocks / tree blocks ─────────────────────────────────────────

    private static Block FencedCodeBlock(string? language, string rawCode, Brush textBrush)
    {
        // Only the first word of the info string, lowercased, picks the style: "```Python title"
        // gives "python", while the header still reads "Python title".
        var lang = (language ?? "").Split(' ')[0].Trim().ToLowerInvariant();
        bool isMath = lang is "math" or "latex" or "tex";
        bool isTree = lang is "filetree" or "tree" or "filesystem";
        var codeBg = isMath
            ? Windows.UI.Color.FromArgb(255, 28, 21, 32)
            : isTree
                ? Windows.UI.Color.FromArgb(255, 19, 21, 26)
                : Windows.UI.Color.FromArgb(255, 22, 24, 30);
        var codeFg = isMath
            ? Windows.UI.Color.FromArgb(255, 232, 192, 120)
            : Windows.UI.Color.FromArgb(255, 200, 208, 224);

        // Math and tree fences get fixed labels; an absent info string shows "Code".
        string header = isMath ? "Math" : isTree ? "Files"
            : string.IsNullOrWhiteSpace(language) ? "Code" : language!.Trim();

        var headerBar = new Grid { Padding = new Thickness(8, 6, 8, 4) };
        headerBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerBar.Children.Add(new TextBlock
        {
            Text = header,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(180, 229, 231, 235)),
            VerticalAlignment = VerticalAlignment.Center
        });

        // NoWrap plus a horizontal-only ScrollViewer keeps code columns aligned; long lines scroll
        // instead of wrapping.
        var codeText = new TextBlock
        {
            Text = rawCode,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            LineHeight = 20,
            Foreground = new SolidColorBrush(codeFg),
            TextWrapping = TextWrapping.NoWrap
        };

        var codeScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = codeText,
            Padding = new Thickness(12, 8, 12, 10)
        };
        // The same helper is attached to every horizontal scroller this class builds: code, tree
        // and table.
        NestedScrollAssist.AttachHorizontalStrip(codeScroll);

        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(headerBar);
        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(8, 0, 8, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 229, 231, 235))
        });
        panel.Children.Add(codeScroll);

        // MaxWidth ties the card to the chat column width through CodeBlockMaxWidth.
        var border = new Border
        {
            Background = new SolidColorBrush(codeBg),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(28, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 4, 0, 10),
            MaxWidth = CodeBlockMaxWidth(),
            Child = panel
        };

        var wrapperP = new Paragraph { Margin = new Thickness(0) };
        wrapperP.Inlines.Add(new InlineUIContainer { Child = border });
        return wrapperP;
    }

    /// <summary>
    /// Same monospace, no-wrap, scrollable treatment as a fenced block but without the header bar,
    /// for tree diagrams found outside fences.
    /// </summary>
    private static Block TreeBlock(string text, Brush textBrush)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            LineHeight = 20,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235)),
            TextWrapping = TextWrapping.NoWrap
        };
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = textBlock,
            Padding = new Thickness(12, 10, 12, 10)
        };
        NestedScrollAssist.AttachHorizontalStrip(scroll);
        var wrapped = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 19, 21, 26)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 4, 0, 10),
            MaxWidth = CodeBlockMaxWidth(),
            Child = scroll
        };

        var p = new Paragraph();
        p.Inlines.Add(new InlineUIContainer { Child = wrapped });
        return p;
    }

    private static Block GridTable(List<List<string>> rows, Brush textBrush)
    {
        // An empty row list yields an empty paragraph rather than a zero-column grid.
        if (rows.Count == 0) return new Paragraph();

        // The widest row sets the column count; shorter rows get empty cells through
        // ElementAtOrDefault.
        int cols = rows.Max(r => r.Count);
        var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 88 });

        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cols; c++)
            {
                var cell = CleanupInline(rows[r].ElementAtOrDefault(c) ?? "");
                // Cell text width is the available width split evenly, clamped to 140–360: 700px
                // over 3 columns gives about 233, while 10 columns would give 70 and is raised to
                // 140.
                double maxCellWidth = Math.Clamp(CodeBlockMaxWidth() / Math.Max(cols, 1), 140, 360);

                // Left border only on the first column and top only on the first row, with right
                // and bottom on every cell, so shared edges are drawn once. Row 0 gets header
                // tint, size 13 and semibold.
                var border = new Border
                {
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(50, 156, 163, 175)),
                    BorderThickness = new Thickness(
                        c == 0 ? 1 : 0,
                        r == 0 ? 1 : 0,
                        1, 1),
                    Background = r == 0
                        ? new SolidColorBrush(Windows.UI.Color.FromArgb(32, 59, 130, 246))
                        : new SolidColorBrush(Windows.UI.Color.FromArgb(12, 0, 0, 0)),
                    Padding = new Thickness(10, 8, 10, 8),
                    Child = new TextBlock
                    {
                        Text = cell,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = maxCellWidth,
                        FontSize = r == 0 ? 13 : 14,
                        FontWeight = r == 0 ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                        Foreground = textBrush
                    }
                };

                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = grid,
            Margin = new Thickness(0, 4, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        NestedScrollAssist.AttachHorizontalStrip(scroll);

        var outer = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 156, 163, 175)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = CodeBlockMaxWidth(),
            Child = scroll
        };
        var wrapper = new Paragraph();
        wrapper.Inlines.Add(new InlineUIContainer { Child = outer });
        return wrapper;
    }

    /// <summary>
    /// Max width for fenced code / tree / table chrome within the chat column.
    /// </summary>
    private static double CodeBlockMaxWidth() =>
        Math.Max(200, ChatLayoutMetrics.BubbleMaxWidth - 36);

    // ── Inline formatting ─────────────────────────────────────────────────

    /// <summary>
    /// Appends the inline-markdown subset (bold, italic, underline, strikethrough,
    /// inline-code) for plain paragraphs.
    /// </summary>
    private static void AppendInline(Paragraph paragraph, string? raw, Brush bodyBrush, double? overrideFontSize = null)
    {
        // Null or empty input adds nothing to the paragraph.
        if (string.IsNullOrEmpty(raw)) return;

        // Odd-indexed pieces after splitting on backticks are code spans: "use `ls` now" gives
        // "use ", "ls", " now". An unpaired backtick turns the rest of the text into code.
        var segments = raw.Split('`');
        var inlineBrush = CodespanBrush(bodyBrush);

        for (int i = 0; i < segments.Length; i++)
        {
            if (i % 2 == 1)
            {
                // Code spans are 2.5 smaller than an overridden size (15 gives 12.5), otherwise
                // 13, and use a colour chosen by CodespanBrush.
                paragraph.Inlines.Add(new Run
                {
                    Text = segments[i],
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = overrideFontSize.HasValue ? overrideFontSize.Value - 2.5 : 13,
                    Foreground = inlineBrush
                });
            }
            else
            {
                RenderInner(paragraph, segments[i], bodyBrush, bold: false, italic: false, strike: false,
                    overrideFontSize: overrideFontSize);
            }
        }
    }

    /// <summary>
    /// Renders bold, italic, strikethrough and underline markers recursively into runs.
    /// </summary>
    private static void RenderInner(Paragraph paragraph, string? text, Brush brush,
        bool bold = false, bool italic = false, bool strike = false, double? overrideFontSize = null)
    {
        // Walks the text marker by marker: plain text before a marker is emitted as-is, the
        // delimited inner text is rendered recursively with one more style flag set, and scanning
        // resumes after the closing marker. Flags accumulate, so "**a _b_**" yields bold "a " and
        // bold-italic "b".
        if (string.IsNullOrEmpty(text)) return;

        int pos = 0;
        while (pos < text.Length)
        {
            var token = NextInlineMarker(text, pos);
            if (token is null)
            {
                AppendTextRun(paragraph, text[pos..], brush, bold, italic, strike, overrideFontSize);
                return;
            }

            var (index, marker, openLength, closeLength) = token.Value;
            if (index > pos)
                AppendTextRun(paragraph, text[pos..index], brush, bold, italic, strike, overrideFontSize);

            // Single '*' and '_' close at the next lone occurrence, "<u>" closes at "</u>"
            // ignoring case, and the doubled markers close at their next identical pair.
            int close = marker switch
            {
                "*" => FindClosingMarker(text, index, '*'),
                "_" => FindClosingMarker(text, index, '_'),
                "<u>" => text.IndexOf("</u>", index + openLength, StringComparison.OrdinalIgnoreCase),
                _ => text.IndexOf(marker, index + openLength, StringComparison.Ordinal)
            };

            // An unclosed marker is shown literally together with everything after it, and
            // rendering of this text stops.
            if (close < 0)
            {
                AppendTextRun(paragraph, text[index..], brush, bold, italic, strike, overrideFontSize);
                return;
            }

            var inner = text[(index + openLength)..close];
            switch (marker)
            {
                case "**":
                case "__":
                    RenderInner(paragraph, inner, brush, true, italic, strike, overrideFontSize);
                    break;
                case "*":
                case "_":
                    RenderInner(paragraph, inner, brush, bold, true, strike, overrideFontSize);
                    break;
                case "~~":
                    RenderInner(paragraph, inner, brush, bold, italic, true, overrideFontSize);
                    break;
                case "<u>":
                    // Underline is applied afterwards: runs added since this index, including
                    // nested ones, get the underline flag OR'd in, so it combines with any
                    // strikethrough already set.
                    int firstInline = paragraph.Inlines.Count;
                    RenderInner(paragraph, inner, brush, bold, italic, strike, overrideFontSize);
                    for (int i = firstInline; i < paragraph.Inlines.Count; i++)
                    {
                        if (paragraph.Inlines[i] is Run run)
                            run.TextDecorations |= Windows.UI.Text.TextDecorations.Underline;
                    }
                    break;
                default:
                    AppendTextRun(paragraph, inner, brush, bold, italic, strike, overrideFontSize);
                    break;
            }

            // closeLength differs from openLength only for "<u>" (3) versus "</u>" (4).
            pos = close + closeLength;
        }
    }

    /// <summary>Scans for the nearest markdown marker at or after the cursor position.</summary>
    private static (int Index, string Marker, int OpenLength, int CloseLength)? NextInlineMarker(string text, int from)
    {
        // Each marker kind is searched from the cursor and the earliest hit wins. A single '*' or
        // '_' is only recorded when its first occurrence is not the start of a doubled pair.
        var markers = new InlineMarkerScan
        {
            From = from,
            Tokens = []
        };
        Search(text.IndexOf("**", markers.From, StringComparison.Ordinal), "**", openLength: 2, closeLength: 2, ref markers);
        Search(text.IndexOf("__", markers.From, StringComparison.Ordinal), "__", openLength: 2, closeLength: 2, ref markers);
        Search(text.IndexOf("~~", markers.From, StringComparison.Ordinal), "~~", openLength: 2, closeLength: 2, ref markers);
        Search(text.IndexOf("<u>", markers.From, StringComparison.OrdinalIgnoreCase), "<u>", openLength: 3, closeLength: 4, ref markers);
        int i1 = text.IndexOf('*', markers.From);
        if (i1 >= 0 && !(i1 + 1 < text.Length && text[i1 + 1] == '*'))
        {
            Search(i1, "*", openLength: 1, closeLength: 1, ref markers);
        }

        int i2 = text.IndexOf('_', markers.From);
        if (i2 >= 0 && !(i2 + 1 < text.Length && text[i2 + 1] == '_'))
        {
            Search(i2, "_", openLength: 1, closeLength: 1, ref markers);
        }

        // MinBy keeps the first-added token among equal indexes, so the order of the Search calls
        // sets priority.
        return markers.Tokens.Count > 0 ? markers.Tokens.MinBy(x => x.Index) : null;
    }

    /// <summary>
    /// Records a marker position if it was found and is at or after the current scan position.
    /// </summary>
    private static void Search(int index, string marker, int openLength, int closeLength, ref InlineMarkerScan markers)
    {
        // IndexOf returns -1 when absent, which this check drops because From is never negative.
        if (index >= markers.From)
            markers.Tokens.Add((index, marker, openLength, closeLength));
    }

    /// <summary>Adds a single formatted text run to a paragraph.</summary>
    private static void AppendTextRun(Paragraph paragraph, string text, Brush brush,
        bool bold, bool italic, bool strike, double? overrideFontSize = null)
    {
        if (text.Length == 0) return;
        var run = new Run
        {
            Text = text,
            Foreground = brush,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            FontStyle = italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal
        };
        // The size is only set for a positive override; otherwise the run inherits the paragraph's
        // size.
        if (overrideFontSize is > 0) run.FontSize = overrideFontSize.Value;
        if (strike) run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        paragraph.Inlines.Add(run);
    }

    private static int FindClosingMarker(string text, int start, char marker)
    {
        // Scans from after the opener for a marker not followed by the same character: in "*a**b*"
        // the pair at 2–3 is passed over at 2 and index 3 is returned.
        for (int i = start + 1; i < text.Length; i++)
        {
            if (text[i] != marker)
                continue;

            if (i + 1 >= text.Length || text[i + 1] != marker)
                return i;
        }

        return -1;
    }

    private static void AppendInline(Paragraph para, string text, double size, Windows.UI.Text.FontWeight weight, Brush brush)
    {
        // Adds one run verbatim, with no markdown parsing; used for bullets, numbers and heading
        // text.
        para.Inlines.Add(new Run { Text = text, FontSize = size, FontWeight = weight, Foreground = brush });
    }

    private static Brush CodespanBrush(Brush bodyBrush)
    {
        if (bodyBrush is SolidColorBrush solid)
        {
            var c = solid.Color;
            // Weighted luma of the body colour; white text (255) is at least 160 and gets the
            // lighter code colour, while dark text such as 30,30,30 and any non-solid brush get
            // the darker one.
            double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
            if (lum >= 160)
                return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 211, 252));
        }
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 64, 175));
    }

    /// <summary>Returns a solid brush of the same colour with the given opacity; other brushes pass through.</summary>
    private static Brush ScaleBrush(Brush brush, double opacity)
    {
        if (brush is SolidColorBrush solid)
        {
            var c = solid.Color;
            // Alpha is replaced, not multiplied: 0.85 gives (byte)216.75 = 216 whatever the source
            // alpha was.
            return new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(opacity * 255), c.R, c.G, c.B));
        }
        return brush;
    }

    /// <summary>Strip inline markup from table cells (plain text only).</summary>
    private static string CleanupInline(string text)
    {
        // Line-break and paragraph tags become '\n' first, then every *, _ and backtick is
        // removed, including underscores inside words such as file names.
        return Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    text.Trim(),
                    "<br\\s*/?>",
                    "\n",
                    RegexOptions.IgnoreCase),
                "</?p>",
                "\n",
                RegexOptions.IgnoreCase),
            @"\*\*|__|\*|_|`",
            "").Trim();
    }

    // ── Candidate detection ───────────────────────────────────────────────

    private sealed class MarkdownLine
    {
        /// <summary>
        /// One source line with [Start, End) offsets into the scanned text, End excluding the '\n'.
        /// </summary>
        public MarkdownLine(int start, int end, string text)
        {
            Start = start;
            End = end;
            Text = text;
        }

        public int Start { get; }
        public int End { get; }
        public string Text { get; }
    }

    private sealed class MarkdownBlockCandidate
    {
        /// <summary>
        /// A detected table or tree span; Text is exactly text[Start..End] and so has no trailing
        /// newline.
        /// </summary>
        public MarkdownBlockCandidate(int start, int end, string text)
        {
            Start = start;
            End = end;
            Text = text;
        }

        public int Start { get; }
        public int End { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields; the struct is passed by ref so Search can add
    /// to the shared token list.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct InlineMarkerScan
    {
        public int From;
        public List<(int Index, string Marker, int OpenLength, int CloseLength)> Tokens;
    }

    private static List<MarkdownLine> SplitLines(string text)
    {
        var spans = new List<MarkdownLine>();
        int lineStart = 0;
        // Looping to Length inclusive emits the final line too: "a\nb" gives (0,1,"a") and
        // (2,3,"b"), and "a\n" adds an empty (2,2,"") line.
        for (int i = 0; i <= text.Length; i++)
        {
            if (i >= text.Length || text[i] == '\n')
            {
                spans.Add(new MarkdownLine(lineStart, i, text[lineStart..i]));
                lineStart = i + 1;
            }
        }
        return spans;
    }

    private static bool IsPipeSeparatorRow(string text)
    {
        var t = text.Trim();
        if (!t.Contains('|')) return false;
        var dashes = t.Replace("|", "").Trim();
        // True when, with pipes removed, only spaces, dashes and colons are left: "|---|:--:|"
        // qualifies, "| |" does not because nothing is left.
        return dashes.Length > 0 && dashes.All(c => c is ' ' or '-' or ':');
    }

    private static List<string> SplitGfmRow(string text)
    {
        var parts = text.Trim().Split('|').Select(p => p.Trim()).ToList();
        // Empty edge cells from outer pipes are removed: "| a | b |" gives ["a","b"], "a | b"
        // gives the same, while empty cells in the middle are kept.
        if (parts.Count >= 2 && parts[0].Length == 0 && parts[^1].Length == 0)
            return parts.Skip(1).Take(parts.Count - 2).ToList();
        if (parts.Count > 0 && parts[0].Length == 0)
            return parts.Skip(1).ToList();
        if (parts.Count > 0 && parts[^1].Length == 0)
            return parts.Take(parts.Count - 1).ToList();
        return parts;
    }

    private static bool IsTreeDiagramLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.TrimEnd();
        // Box-drawing tree glyphs.
        if (t.Any(ch => ch is '├' or '└' or '│' or '─' or '╰' or '╴' or '╵' or '╶' or '╷' or '┬' or '┴' or '┼'))
            return true;
        // ASCII diagram rows.
        var x = t.TrimStart();
        // ASCII rows must start with '|', '+' or '`' and contain "--", so "+-- src" counts while a
        // table row like "| a | b |" does not.
        if (x.StartsWith('|') || x.StartsWith('+') || x.StartsWith('`'))
            return x.Contains("--");
        return false;
    }

    private static bool RangesOverlap(int start, int end, IEnumerable<Range> ranges)
    {
        // Half-open overlap: spans that only touch at an endpoint do not overlap.
        return ranges.Any(r => start < r.End.Value && end > r.Start.Value);
    }

    private static List<MarkdownBlockCandidate> DetectTableCandidates(string text)
    {
        var lines = SplitLines(text);
        var candidates = new List<MarkdownBlockCandidate>();

        int i = 0;
        while (i < lines.Count)
        {
            // A row needs a '|' and at least two cells to start a table.
            if (!lines[i].Text.Trim().Contains('|') || SplitGfmRow(lines[i].Text).Count < 2)
            {
                i++;
                continue;
            }

            // GFM form: header followed by a separator row; body rows continue until a line lacks
            // '|', is another separator, or has fewer than two cells.
            if (i + 1 < lines.Count && IsPipeSeparatorRow(lines[i + 1].Text))
            {
                int end = i + 2;
                for (; end < lines.Count; end++)
                {
                    if (!lines[end].Text.Trim().Contains('|')
                        || IsPipeSeparatorRow(lines[end].Text)
                        || SplitGfmRow(lines[end].Text).Count < 2)
                        break;
                }

                int blockStart = lines[i].Start;
                int blockEnd = lines[end - 1].End;
                candidates.Add(new MarkdownBlockCandidate(blockStart, blockEnd, text[blockStart..blockEnd]));
                i = end;
                continue;
            }

            // Separator-less form: the header and the next line must have the same cell count of
            // two or more, and rows extend while that count holds, so "a | b", "c | d", "e | f"
            // forms one three-row block.
            if (i + 1 < lines.Count && !IsPipeSeparatorRow(lines[i + 1].Text))
            {
                var header = SplitGfmRow(lines[i].Text);
                var next = SplitGfmRow(lines[i + 1].Text);
                if (header.Count == next.Count && header.Count >= 2)
                {
                    int last = i + 1;
                    for (; last + 1 < lines.Count; last++)
                    {
                        if (!lines[last + 1].Text.Trim().Contains('|')
                            || IsPipeSeparatorRow(lines[last + 1].Text)
                            || SplitGfmRow(lines[last + 1].Text).Count != header.Count)
                            break;
                    }

                    int blockStart = lines[i].Start;
                    int blockEnd = lines[last].End;
                    candidates.Add(new MarkdownBlockCandidate(blockStart, blockEnd, text[blockStart..blockEnd]));
                    i = last + 1;
                    continue;
                }
            }

            i++;
        }

        return candidates;
    }

    /// <summary>
    /// Tree candidates overlapping any fence or table are dropped, so box glyphs inside code are
    /// left to the fenced block.
    /// </summary>
    private static List<MarkdownBlockCandidate> DetectTreeBlocks(string text, List<Range> fenceRanges, List<MarkdownBlockCandidate> tables)
    {
        var ranges = fenceRanges.ToList();
        ranges.AddRange(tables.Select(t => new Range(t.Start, t.End)));
        var lines = SplitLines(text);
        var candidates = new List<MarkdownBlockCandidate>();

        int i = 0;
        while (i < lines.Count)
        {
            if (!IsTreeDiagramLine(lines[i].Text))
            {
                i++;
                continue;
            }

            int start = i;
            int treeRows = 0;
            while (i < lines.Count)
            {
                // A blank line stays inside the tree only when a tree row follows it; otherwise it
                // ends the block.
                if (string.IsNullOrWhiteSpace(lines[i].Text))
                {
                    if (i + 1 < lines.Count && IsTreeDiagramLine(lines[i + 1].Text))
                    {
                        i++;
                        continue;
                    }
                    break;
                }

                if (!IsTreeDiagramLine(lines[i].Text)) break;
                treeRows++;
                i++;
            }

            // At least two tree rows are needed; a single glyph line in prose is ignored and the
            // scan resumes on the line after it.
            if (treeRows >= 2)
            {
                int innerStart = lines[start].Start;
                // i − 1 is always a tree row here because trailing blanks are never absorbed.
                int innerEnd = lines[i - 1].End;
                if (!RangesOverlap(innerStart, innerEnd, ranges))
                    candidates.Add(new MarkdownBlockCandidate(innerStart, innerEnd, text[innerStart..innerEnd]));
            }
            else
            {
                i = start + 1;
            }
        }

        return candidates;
    }

    /// <summary>Parses `| a | b |` style GFM tables (and ignores separators).</summary>
    private static List<List<string>>? TryParseGfmTable(string text)
    {
        // Separator rows and lines without '|' are skipped; the remaining rows are padded with
        // empty cells up to the widest row.
        var lines = text.Trim()
            .Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        if (lines.Count == 0) return null;

        var rows = new List<List<string>>();
        foreach (var line in lines)
        {
            if (!line.Contains('|') || IsPipeSeparatorRow(line))
                continue;

            var parts = SplitGfmRow(line);
            if (parts.Count == 0) continue;
            rows.Add(parts);
        }

        if (rows.Count == 0) return null;

        int max = rows.Max(r => r.Count);
        return rows.Select(r =>
        {
            var list = r.ToList();
            while (list.Count < max) list.Add("");
            return list.Take(max).ToList();
        }).ToList();
    }

    /// <summary>Parses tab / multi-space separated rows (separator rows skipped).</summary>
    private static List<List<string>>? TryParseRowSeparatedTable(string text)
    {
        var lines = text
            .Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        if (lines.Count < 2) return null;

        var rows = new List<List<string>>();
        int expected = -1;

        foreach (var line in lines)
        {
            // Lines of only dashes, equals, underscores and spaces act as rules and are skipped.
            if (Regex.IsMatch(line, @"^[-=_ ]+$"))
                continue;

            List<string> parts;
            // Tabs take precedence; otherwise runs of two or more spaces split columns, so single
            // spaces inside a cell are kept.
            if (line.Contains('\t'))
                parts = line.Split('\t').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            else
                parts = Regex.Split(line, @"\s{2,}").Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

            if (parts.Count < 2) continue;
            // The first row with two or more cells fixes the column count; later rows of a
            // different width are dropped silently.
            expected = expected < 0 ? parts.Count : expected;
            if (parts.Count == expected)
                rows.Add(parts);
        }

        // Fewer than two matching rows means the text is not treated as a table.
        return rows.Count >= 2 ? rows : null;
    }
}
