/*
 * Layout constants for a landscape talk screen; names ending in Fraction are ratios, the others
 * are absolute lengths.
 */
namespace BellaLio.App.Helpers;

public static class UnityLandscapeTalkLayout
{
    public const double ImageBoxWidthFraction = 0.58;
    /// <summary>
    /// With chat open, the image box narrows from 0.58 to 0.33 width and shortens from 0.92 to 0.72
    /// height.
    /// </summary>
    public const double ImageBoxWidthFractionChatOpen = 0.33;
    public const double ImageBoxHeightFraction = 0.92;
    public const double ImageBoxHeightFractionChatOpen = 0.72;
    public const double ImageBoxTopPad = 40d;
    public const double ImageBoxTopOffsetFraction = 0.05;
    public const double ImageBoxChatOpenShiftLeftFraction = 0.04;
    public const double ImageActiveMicStartFraction = 0.76;
    public const double InstructionNoImageShiftLeftFraction = 0.04;
    public const double BottomChromeInset = 20d;
}
