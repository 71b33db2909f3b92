using System;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.Controls;

/// <summary>The system's language, as the launcher names languages.</summary>
public static class SystemLanguage
{
    /// <summary>The locale from the environment (as <see cref="Tr.FromEnvironment"/> reads it), else the system's UI culture; English when neither is offered.</summary>
    public static string Name() =>
        Tr.FromEnvironment(n => Environment.GetEnvironmentVariable(n))
        ?? Tr.Pick(System.Globalization.CultureInfo.CurrentUICulture.Name)
        ?? Tr.English;
}
