/*
 * Fixed text sizes, an accent colour as RGB fractions, and layout thresholds: two columns from 560
 * wide, and scrolling below 740 wide or 650 high.
 */
using System;

namespace Melreren.PeakHostUi
{
    static class HostMenuTheme
    {
        internal const int TextSize = 16, HeadingSize = 18, WindowTitleSize = 22;
        internal const float AccentRed = 1f, AccentGreen = .67f, AccentBlue = .16f;
        internal static bool DirectorTwoColumns(float width) { return width >= 560f; }
        internal static bool DirectorNeedsScroll(float width, float height) { return width < 740f || height < 650f; }
        /// <summary>
        /// Each column gets half of the width left after a 12-unit gap, with a minimum of 1. For
        /// example, 600 gives 294.
        /// </summary>
        internal static float DirectorColumnWidth(float width) { return Math.Max(1f, (width - 12f) / 2f); }
    }
}
