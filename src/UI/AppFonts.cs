/*
 * Shared font families loaded by family name from fonts bundled in the application's resources,
 * for use wherever the brand or monospaced face is needed.
 */
using System;
using System.Windows.Media;

namespace MelbeNor.UI;

internal static class AppFonts
{
    public static readonly FontFamily Brand = new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Poppins");
    public static readonly FontFamily BrandSemiBold = new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Poppins SemiBold");
    public static readonly FontFamily Mono = new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Cutive Mono");
}
