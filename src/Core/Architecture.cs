/*
 * Holds one fixed tag string as a static readonly field.
 */
namespace ChestSnapping.Core;

internal static class Architecture {
    internal static readonly string Tag = "ChestSnapping-KYDL-SPEC-V1";
}
