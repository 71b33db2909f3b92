/*
 * Declares the three start kinds: Window, Launch and Play.
 */
namespace TimeLinkLauncher.Core;

public enum StartKind { Window, Launch, Play }
