/*
 * Declares the launcher core's shared value sets (game check results, problem and fix kinds, GPU,
 * list, launcher and platform kinds, log levels, requirement, save-refusal and stage states) and
 * three interfaces through which the core reaches downloads, a keyed per-user store and shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TimeLinkLauncher.Core;

public enum GameCheckStatus { Supported, OtherVersion, Unreadable }

public enum ProblemKind { Unknown, Antivirus, WrongGameVersion, IncompleteDump, DiskFull, BuildMemory, NoMeshShaders, GpuLost, GameCrashed }

public enum FixKind { None, PickOtherFiles, ChooseOtherFolder, LowerBuildMemory, DriverPage, BuildAgain }

public interface IFetcher
{
    Task<string> GetTextAsync(string url, string accept, CancellationToken cancel);
    Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel);
}

public interface IUserRegistry
{
    /// <summary>
    /// The return type is nullable, so a key may yield no values and every caller must handle null.
    /// </summary>
    IReadOnlyDictionary<string, object>? Read(string key);
    void Write(string key, IReadOnlyDictionary<string, object> values);
    void Delete(string key);
}

public interface IShortcutMaker
{
    /// <summary>
    /// Arguments is nullable, so a shortcut may point at its target with no arguments.
    /// </summary>
    void Make(string link, string target, string? arguments, string icon, string description);
    void Remove(string link);
}

public enum GpuKind { Other, Integrated, Discrete }

public enum ListKind { Setup, Linux }

public enum LauncherKind { Plain, Installed, Portable }

public enum Platform { Windows, Linux }

// ── logging ─────────────────────────────────────────────────────────────────────────────────────────────

public enum LogLevel { Error, Warning, Info, Debug, Trace }

public enum RequirementStatus { Gray, Green, Yellow, Red }

public enum SaveRefusal { Other, Running, Waiting, Exists }

public enum StageState { Waiting, Running, Done, Skipped }
