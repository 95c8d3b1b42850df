using System.Diagnostics;

namespace TorviTor.Core;

/// <summary>
/// The AI's real-time clock: the host's UTC time in Unix seconds. It runs on a monotonic local
/// timer; the host anchors it to its own UTC clock, a client to the host's reply.
/// </summary>
public static class WolfAiClock
{
    private static readonly Stopwatch local = Stopwatch.StartNew();
    private static double offset = LocalUnixSeconds();

    public static double Now => LocalElapsed + offset;

    /// <summary>Seconds since start on the local monotonic timer, never negative.</summary>
    public static double LocalElapsed => local.Elapsed.TotalSeconds;

    /// <summary>The host owns the clock: it reads its own UTC time again, dropping any client offset.</summary>
    public static void BeginHostSession() => offset = LocalUnixSeconds();

    /// <summary>
    /// The host answered a request sent at sentLocal with its time, received at receivedLocal; the
    /// host read its clock around the round trip's midpoint.
    /// </summary>
    public static void UseHostTime(double host, double sentLocal, double receivedLocal) =>
        offset = host - (sentLocal + receivedLocal) / 2;

    /// <summary>
    /// A deadline stored in world time becomes a real-clock one with the same time left, at most
    /// limit; an expired one becomes 0.
    /// </summary>
    public static double MigrateDeadline(double legacyWorldDeadline, double worldNow, double realNow, double limit)
    {
        double remaining = legacyWorldDeadline - worldNow;
        return remaining > 0 ? realNow + Math.Min(remaining, limit) : 0;
    }

    /// <summary>
    /// A stored real-clock deadline, with at most limit left (one from another clock can lie far
    /// ahead); an expired or unset one becomes 0.
    /// </summary>
    public static double RestoreDeadline(double stored, double realNow, double limit) =>
        stored > realNow ? Math.Min(stored, realNow + limit) : 0;

    private static double LocalUnixSeconds() =>
        (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - LocalElapsed;
}
