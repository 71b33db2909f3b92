namespace TimeLinkLauncher.Core;

public static class UpdatePolicy
{
    // The channel a build checks: its preference when it names one, otherwise the track of its own version. A missing or
    // unreadable version is the stable channel.
    public static string ChannelOf(string channel, string version) =>
        Versions.IsChannel(channel) ? channel : Versions.TrackOf(version);

    // The build the launcher moves to, or null to stay. A version that is neither a release nor a nightly moves to whatever
    // the track lists; releases and nightlies move only to something newer, unless the channel lists the other kind (a
    // release on nightly, a nightly on a release channel), which never compares and is moved to. A failed check is absent,
    // and equal versions stay.
    public static string UpdateTo(string version, string channel, string newest)
    {
        // A channel with no entry, or a failed check, gives a null newest, which means stay.
        if (newest is null || version is null || newest == version) return null;
        // A local or unrecognised build, such as a hand-made tag, always moves to the track's
        // build, even one that sorts as older.
        if (!Versions.IsRelease(version) && Versions.TrackOf(version) != Versions.Nightly) return newest;
        if ((Versions.TrackOf(version) == Versions.Nightly) != (channel == Versions.Nightly)) return newest;
        return Versions.Newer(newest, version) ? newest : null;
    }

    /// <summary>
    /// Looks up the newest build of the channel the build follows; a channel missing from the map
    /// means stay.
    /// </summary>
    public static string UpdateTo(BuildEntry build, System.Collections.Generic.IReadOnlyDictionary<string, string> newestByChannel) =>
        newestByChannel.TryGetValue(ChannelOf(build.Channel, build.Version), out var newest)
            ? UpdateTo(build.Version, ChannelOf(build.Channel, build.Version), newest) : null;
}
