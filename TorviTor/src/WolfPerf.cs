/*
 * Times a 15-second run of mod work that starts 3 seconds after the command, then writes one
 * key=value summary line to the log and to the console that started it. Start only arms a pending
 * run; EndFrame, called once per frame, switches to recording when the delay ends, then folds each
 * frame's counters and timings into totals and peaks. Code being measured wraps its work in
 * Measure scopes or TimedWork series and calls the Count methods, all of which do nothing while
 * not recording. All state is static, so only one run exists at a time, and Cancel ends it without
 * a report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TorviTor.Core;

namespace TorviTor;

// Development meter for a timed run of companion navigation, threat scans and rescues.
internal static class WolfPerf
{
    /// <summary>
    /// Measure gives nested scopes -1, so only the outermost scope adds its elapsed ticks to
    /// workThisFrame and nested calls are not counted twice.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly long timestamp;
        internal Scope(long timestamp) { this.timestamp = timestamp; }
        public void Dispose()
        {
            // A default Scope, from a call made while not recording, changes neither depth nor
            // work.
            if (timestamp == 0L) return;
            if (--depth == 0) workThisFrame += Stopwatch.GetTimestamp() - timestamp;
        }
    }

    internal readonly struct TimedWork : IDisposable
    {
        private readonly long started;
        private readonly FrameWorkSeries series;
        internal TimedWork(FrameWorkSeries series)
        {
            this.series = series;
            started = Stopwatch.GetTimestamp();
        }
        public void Dispose()
        {
            // A default TimedWork has no series and adds nothing. Ticks become milliseconds: at
            // 10,000,000 ticks per second, 25,000 ticks is 2.5 ms.
            series?.Add((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
        }
    }

    private static Terminal console;
    private static bool pending, recording;
    private static long beginAfter, start, previousFrame, workThisFrame;
    private static int paths, depth, peakPaths, pathsThisFrame;
    private static int traces, peakTraces, tracesThisFrame;
    private static int nativeGuardMoves, nativeGuardMovesThisFrame, peakNativeGuardMoves;
    private static int rescuesThisFrame, totalRescues, peakRescues, rescuesOnLongestFrame;
    private static float longestFrame, navOnLongestFrame;
    private static Heightmap.Biome startingBiome, slowestFrameBiome;
    private static double totalWork;
    private static float peakWork, frameAtPeak;
    private static readonly List<float> frames = [];
    private static readonly List<float> work = [];
    private static readonly FrameWorkSeries wolfThreats = new();
    private static readonly FrameWorkSeries skeletonThreats = new();
    private static readonly FrameWorkSeries spiritThreats = new();
    private static readonly FrameWorkSeries skeletonRescue = new();
    internal static bool IsRecording => recording;

    internal static void Start(Terminal.ConsoleEventArgs args)
    {
        if (!Player.m_localPlayer)
        {
            args.Context.AddString("Entra al mundo de pruebas para medir un recorrido.");
            return;
        }
        if (pending || recording)
        {
            args.Context.AddString("Ya hay una medición de SagaCompanions en curso.");
            return;
        }

        console = args.Context;
        console.AddString("Cierra F5 y repite el recorrido. La medición empieza en 3 segundos y dura 15 segundos.");
        // Stored in Stopwatch ticks, three seconds ahead, so EndFrame can compare it directly with
        // GetTimestamp.
        beginAfter = Stopwatch.GetTimestamp() + 3L * Stopwatch.Frequency;
        pending = true;
    }

    internal static Scope Measure()
    {
        if (!recording) return default;
        depth++;
        // Only the scope that raises depth to 1 gets a real timestamp.
        return new Scope(depth == 1 ? Stopwatch.GetTimestamp() : -1L);
    }

    internal static void CountPath()
    {
        if (recording) pathsThisFrame++;
    }

    internal static void CountFootstepTrace()
    {
        if (recording) tracesThisFrame++;
    }

    internal static void CountNativeGuardMove()
    {
        if (recording) nativeGuardMovesThisFrame++;
    }

    internal static TimedWork MeasureThreatScan() =>
        recording ? new TimedWork(wolfThreats) : default;

    internal static TimedWork MeasureSummonScan(bool skeleton) =>
        recording ? new TimedWork(skeleton ? skeletonThreats : spiritThreats) : default;

    /// <summary>
    /// Rescue slices are timed only for skeletons; other callers get a no-op.
    /// </summary>
    internal static TimedWork MeasureRescueSlice(bool skeleton) =>
        recording && skeleton ? new TimedWork(skeletonRescue) : default;

    internal static void CountCompletedRescue(bool skeleton)
    {
        if (recording && skeleton) rescuesThisFrame++;
    }

    /// <summary>
    /// Invariant formatting keeps dots as decimal separators, so the line reads the same under any
    /// culture.
    /// </summary>
    private static string Summary(string label, FrameWorkSeries series) =>
        FormattableString.Invariant(
            $" {label}={series.Calls} {label}_max_per_frame={series.PeakCalls} {label}_avg_ms={series.AverageMs:F3} {label}_p95_ms={series.P95Ms():F3} {label}_max_ms={series.PeakMs:F3} {label}_at_frame_max={series.CallsOnLongestFrame} {label}_at_frame_max_ms={series.WorkOnLongestFrameMs:F3}");

    internal static void EndFrame()
    {
        if (!recording && !pending) return;
        // Leaving the world ends the run with no report.
        if (!Player.m_localPlayer)
        {
            Cancel();
            return;
        }
        long now = Stopwatch.GetTimestamp();
        if (pending)
        {
            // The call that switches to recording only resets state and records no frame, so the
            // first frame time is measured from this moment.
            if (now < beginAfter) return;
            pending = false;
            recording = true;
            start = previousFrame = now;
            workThisFrame = 0L;
            depth = peakPaths = pathsThisFrame = paths = 0;
            peakTraces = tracesThisFrame = traces = 0;
            peakNativeGuardMoves = nativeGuardMovesThisFrame = nativeGuardMoves = 0;
            rescuesOnLongestFrame = peakRescues = rescuesThisFrame = totalRescues = 0;
            longestFrame = navOnLongestFrame = 0f;
            startingBiome = slowestFrameBiome = Player.m_localPlayer.GetCurrentBiome();
            peakWork = frameAtPeak = 0f;
            totalWork = 0d;
            frames.Clear();
            work.Clear();
            wolfThreats.Reset();
            skeletonThreats.Reset();
            spiritThreats.Reset();
            skeletonRescue.Reset();
            return;
        }

        // Frame time is the wall time between successive EndFrame calls, not only the measured
        // work.
        float frameTime = (float)((now - previousFrame) * 1000.0 / Stopwatch.Frequency);
        float frameWork = (float)(workThisFrame * 1000.0 / Stopwatch.Frequency);
        previousFrame = now;
        frames.Add(frameTime);
        wolfThreats.EndFrame(frameTime);
        skeletonThreats.EndFrame(frameTime);
        spiritThreats.EndFrame(frameTime);
        skeletonRescue.EndFrame(frameTime);
        work.Add(frameWork);
        totalWork += frameWork;
        totalRescues += rescuesThisFrame;
        peakRescues = Math.Max(peakRescues, rescuesThisFrame);
        // Snapshots the slowest frame's work, rescues and biome so they can be reported beside
        // frame_max.
        if (frameTime > longestFrame)
        {
            longestFrame = frameTime;
            navOnLongestFrame = frameWork;
            rescuesOnLongestFrame = rescuesThisFrame;
            slowestFrameBiome = Player.m_localPlayer.GetCurrentBiome();
        }
        rescuesThisFrame = 0;
        // The first frame always sets the peak, so the peak belongs to a real frame even when
        // every frame's work is zero.
        if (frames.Count == 1 || frameWork > peakWork)
        {
            peakWork = frameWork;
            frameAtPeak = frameTime;
        }
        paths += pathsThisFrame;
        peakPaths = Math.Max(peakPaths, pathsThisFrame);
        traces += tracesThisFrame;
        peakTraces = Math.Max(peakTraces, tracesThisFrame);
        nativeGuardMoves += nativeGuardMovesThisFrame;
        peakNativeGuardMoves = Math.Max(peakNativeGuardMoves, nativeGuardMovesThisFrame);
        workThisFrame = 0L;
        pathsThisFrame = 0;
        tracesThisFrame = 0;
        nativeGuardMovesThisFrame = 0;
        // Recording ends on the first call at least 15 seconds after start; a frame has been added
        // by then, so the indices below are valid.
        if (now - start < 15L * Stopwatch.Frequency) return;

        recording = false;
        frames.Sort();
        work.Sort();
        int count = frames.Count;
        // Nearest-rank 95th percentile: 900 frames give ceil(855) - 1 = 854, one frame gives 0.
        // Both lists are sorted on their own, so nav_p95 is a work quantile, not the work on the
        // p95 frame.
        int slot95 = (int)Math.Ceiling(count * 0.95) - 1;
        // Frames divided by elapsed seconds: 900 frames over 15 seconds give 60.0.
        double fps = count * (double)Stopwatch.Frequency / (now - start);
        string summary = FormattableString.Invariant(
            $"FPS={fps:F1} frames={count} frame_p95_ms={frames[slot95]:F2} frame_max_ms={frames[count - 1]:F2} nav_avg_ms={totalWork / count:F2} nav_p95_ms={work[slot95]:F2} nav_max_ms={peakWork:F2} frame_at_nav_max_ms={frameAtPeak:F2} paths={paths} paths_max_per_frame={peakPaths} footstep_traces={traces} footstep_traces_max_per_frame={peakTraces} enabled={Settings.Enabled}");
        summary += $" native_guard_moves={nativeGuardMoves} native_guard_moves_max_per_frame={peakNativeGuardMoves}";
        summary += Summary("wolf_threat_scans", wolfThreats) +
            Summary("skeleton_threat_scans", skeletonThreats) +
            Summary("spirit_threat_scans", spiritThreats) +
            Summary("skeleton_rescue_slices", skeletonRescue);
        summary += FormattableString.Invariant(
            $" nav_at_frame_max_ms={navOnLongestFrame:F3} skeleton_rescues_completed={totalRescues} skeleton_rescues_completed_max_per_frame={peakRescues} skeleton_rescues_completed_at_frame_max={rescuesOnLongestFrame}");
        summary += $" biome_start={startingBiome} biome_at_frame_max={slowestFrameBiome} biome_end={Player.m_localPlayer.GetCurrentBiome()} hunt_deer_hare={Settings.HuntDeer}";
        WolfPlugin.Log.LogInfo("TORVITOR_PERF " + summary);
        if (console) console.AddString("SagaCompanions " + summary);
        // Cleared so the next Start sets its own console and this one is not held.
        console = null;
    }

    internal static void Cancel()
    {
        // Counters are left as they are; the next switch to recording resets them.
        pending = recording = false;
        console = null;
    }
}
