/*
 * Clamps a value, treating a max below min as min.
 */
using System;

namespace Harbor.Views;

internal static class Layout
{
    public static double ClampSafe(double value, double min, double max) => Math.Clamp(value, min, Math.Max(min, max));
}
