/*
 * Places a tool step's hero, form card and side panels into a host panel. Each helper asks
 * PageLayoutHost.UseTwoColumns whether the content width allows two columns and passes that flag
 * to BuildHero, so the hero can adapt. In two-column mode, elements are grouped into a weighted
 * two-column layout. Otherwise they are appended one by one in a fixed vertical order. Children
 * are only added to the host, never cleared.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BellaLio.App.Helpers;

public static class ToolStepLayout
{
    public static void AddHeroFormInfo(
        Panel host,
        ToolStepUi ui,
        double contentWidth,
        string heroSubtitle,
        StackPanel form,
        UIElement? infoPanel = null,
        UIElement? leftFooter = null)
    {
        var twoCol = PageLayoutHost.UseTwoColumns(contentWidth);
        var hero = ui.BuildHero(heroSubtitle, twoCol);
        var formCard = ui.WrapFormCard(form);

        // Two columns are used only when an info panel exists. Without one, the layout stays
        // single-column even at wide widths. The weights 1.05 and 0.95 make the left side slightly
        // wider.
        if (infoPanel != null && twoCol)
        {
            var left = PageLayoutHost.VerticalStack(hero, formCard);
            if (leftFooter != null) left.Children.Add(leftFooter);
            host.Children.Add(PageLayoutHost.BuildTwoColumn(left, infoPanel, 1.05d, 0.95d));
            return;
        }

        // In the single-column order, the footer comes before the info panel.
        host.Children.Add(hero);
        host.Children.Add(formCard);
        if (leftFooter != null) host.Children.Add(leftFooter);
        if (infoPanel != null) host.Children.Add(infoPanel);
    }

    public static void AddHeroInfoForm(
        Panel host,
        ToolStepUi ui,
        double contentWidth,
        string heroSubtitle,
        UIElement infoPanel,
        StackPanel form)
    {
        var twoCol = PageLayoutHost.UseTwoColumns(contentWidth);
        var hero = ui.BuildHero(heroSubtitle, twoCol);
        var formCard = ui.WrapFormCard(form);

        // When wide, the info panel sits under the hero on the left and the form sits on the
        // right. When narrow, the info panel drops below the form.
        if (twoCol)
        {
            host.Children.Add(PageLayoutHost.BuildTwoColumn(
                PageLayoutHost.VerticalStack(hero, infoPanel),
                formCard,
                0.95d,
                1.05d));
            return;
        }

        host.Children.Add(hero);
        host.Children.Add(formCard);
        host.Children.Add(infoPanel);
    }

    public static void AddHeroWithPanel(
        Panel host,
        ToolStepUi ui,
        double contentWidth,
        string heroSubtitle,
        UIElement rightPanel,
        params UIElement[] leftExtras)
    {
        var twoCol = PageLayoutHost.UseTwoColumns(contentWidth);
        var hero = ui.BuildHero(heroSubtitle, twoCol);

        // The extras stack under the hero in the narrower left column. The weights 0.72 and 1.28
        // give the right panel most of the width.
        if (twoCol)
        {
            var left = new List<UIElement> { hero };
            left.AddRange(leftExtras);
            host.Children.Add(PageLayoutHost.BuildTwoColumn(
                PageLayoutHost.VerticalStack(left.ToArray()),
                rightPanel,
                0.72d,
                1.28d));
            return;
        }

        host.Children.Add(hero);
        foreach (var extra in leftExtras)
            host.Children.Add(extra);
        host.Children.Add(rightPanel);
    }

    public static void AddFormOnly(Panel host, ToolStepUi ui, string heroSubtitle, StackPanel form, double contentWidth)
    {
        // Never splits into columns. The width only changes how the hero is built.
        var twoCol = PageLayoutHost.UseTwoColumns(contentWidth);
        var hero = ui.BuildHero(heroSubtitle, twoCol);
        var formCard = ui.WrapFormCard(form);

        host.Children.Add(hero);
        host.Children.Add(formCard);
    }
}
