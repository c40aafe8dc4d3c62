/*
 * Holds the outline shapes for the app's icons as path-markup strings, which Ui.Icon parses with
 * Geometry.Parse and strokes, never fills, on a 24 by 24 canvas scaled by a Viewbox. The
 * coordinates are therefore written in that 24-unit box, and each M starts a separate stroke
 * within one icon. Changing a string changes every icon built from it, and malformed markup fails
 * only when Geometry.Parse reads it while the icon is being built.
 */
namespace GaldaVio.Desktop;

internal static class Glyph
{
    /// <summary>
    /// Icons are drawn with round caps and joins at a fixed stroke width, so these shapes are
    /// outlines rather than filled areas; a closing Z only completes an outline.
    /// </summary>
    internal const string Coins = "M3 8 C3 5 15 5 15 8 C15 11 3 11 3 8 M3 8 V17 C3 20 15 20 15 17 V8 M3 12 C3 15 15 15 15 12 M15 15 C18 15 21 14 21 12 V5 C21 2 9 2 9 5 V6 M15 8 C18 8 21 7 21 5 M15 11 C18 11 21 10 21 9";
    internal const string Trend = "M3 18 L9 12 L13 15 L21 6 M15 6 H21 V12";
    internal const string Bag = "M5 8 H19 L21 20 H3 Z M9 8 V6 A3 3 0 0 1 15 6 V8";
    internal const string Clock = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 M12 7 V12 L15 14";
    internal const string Eye = "M2 12 Q12 -1 22 12 Q12 25 2 12 Z M15 12 A3 3 0 1 1 9 12 A3 3 0 1 1 15 12";
    internal const string Lock = "M5 10 H19 V21 H5 Z M8 10 V7 A4 4 0 0 1 16 7 V10 M12 14 V17";
    internal const string SignIn = "M13 3 H20 A1 1 0 0 1 21 4 V20 A1 1 0 0 1 20 21 H13 M3 12 H16 M11 7 L16 12 L11 17";
    internal const string SignOut = "M11 3 H4 A1 1 0 0 0 3 4 V20 A1 1 0 0 0 4 21 H11 M8 12 H21 M16 7 L21 12 L16 17";
    internal const string Settings = "M10 3 H14 L15 6 L18 7 L21 7 L22 10 L20 12 L20 14 L22 16 L20 19 L17 18 L15 19 L14 22 H10 L9 19 L7 18 L4 19 L2 16 L4 14 V12 L2 10 L4 7 H7 L9 6 Z M15 12 A3 3 0 1 1 9 12 A3 3 0 1 1 15 12";
    internal const string Plug = "M7 3 V8 M17 3 V8 M5 8 H19 V11 A7 7 0 0 1 5 11 Z M12 18 V22";
    internal const string Grades = "M6 3 H18 A2 2 0 0 1 20 5 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V5 A2 2 0 0 1 6 3 M8 8 H16 M8 12 H16 M8 16 H12";
    internal const string Operations = "M3 8 H21 M16 3 L21 8 L16 13 M21 16 H3 M8 11 L3 16 L8 21";
    internal const string Calendar = "M4 5 H20 V21 H4 Z M4 10 H20 M8 3 V7 M16 3 V7";
    internal const string Book = "M12 5 Q8 2 3 4 V19 Q8 17 12 20 Q16 17 21 19 V4 Q16 2 12 5 V20";
    internal const string Star = "M12 3 L15 9 L21 10 L17 15 L18 21 L12 18 L6 21 L7 15 L3 10 L9 9 Z";
    internal const string Layers = "M2 9 L12 3 L22 9 L12 15 Z M2 13 L12 19 L22 13";
    internal const string Check = "M5 12 L10 17 L19 7";
    internal const string Cross = "M6 6 L18 18 M18 6 L6 18";
    internal const string Plus = "M12 4 V20 M4 12 H20";
    internal const string Edit = "M4 15 L16 3 L21 8 L9 20 L3 21 Z M13 6 L18 11";
    internal const string Delete = "M3 6 H21 M9 6 V3 H15 V6 M6 6 L7 21 H17 L18 6 M10 10 V17 M14 10 V17";
    internal const string Undo = "M3 4 V10 H9 M3 10 L7 6 A8 8 0 1 1 7 19";
}
