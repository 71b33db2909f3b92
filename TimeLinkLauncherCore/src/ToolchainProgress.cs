/*
 * Reports toolchain progress as a fraction plus part counts and text.
 */
namespace TimeLinkLauncher.Core;

public sealed record ToolchainProgress(
    double Fraction,
    int Part,
    int Parts,
    string Text);
