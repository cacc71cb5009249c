using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;

namespace SoDLoadFix;

/// <summary>A log listener that only keeps a ring of the last 1024 lines, each with a
/// timestamp, so a caller can ask "what did anything write between these two moments".
/// Called by arbitrary threads, so reads and writes share a lock.</summary>
internal sealed class LogWatch : ILogListener
{
    private struct Line { public long At; public string? Source, Text; }
    private static readonly Line[] ring = new Line[1024];
    private static int next;
    private static readonly object gate = new();
    private static string home = "";

    private static LogWatch? me;

    /// <summary>Register as a log listener and note the current user's home, so paths in
    /// kept lines show as "~" rather than the user's folder.
    /// Idempotent: a second call does nothing.</summary>
    internal static void Start()
    {
        if (me is not null) return;
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
        me = new LogWatch();
        Logger.Listeners.Add(me);
    }

    /// <summary>Take every log level — a `LogLevel.Info` filter would miss a Debug
    /// "loaded N bytes".</summary>
    public LogLevel LogLevelFilter => LogLevel.All;

    public void LogEvent(object? sender, LogEventArgs e)
    {
        try
        {
            var msg = e.Data?.ToString() ?? "";
            var cut = msg.IndexOfAny(new[] { '\r', '\n' });
            if (cut >= 0) msg = msg[..cut];                 // first line only, and clip it
            // string.Replace throws on an empty search string, so an unknown home skips this.
            // Replacing before the 60-character cut keeps a path that straddles the cut hidden.
            if (home.Length > 0) msg = msg.Replace(home, "~");
            if (msg.Length > 60) msg = msg[..60];
            var line = new Line { At = Stopwatch.GetTimestamp(), Source = e.Source?.SourceName ?? "?", Text = msg };
            lock (gate) { ring[next] = line; next = (next + 1) % ring.Length; }
        }
        catch { /* never let the fault path's own logging throw */ }
    }

    /// <summary>What any source wrote between two timestamps, per source ("name Nx 'text'"),
    /// with the earliest line of each source and the busiest sources first.</summary>
    internal static string Between(long from, long to, int max)
    {
        var acc = new Dictionary<string, (int N, long first, string text)>();
        lock (gate)
        {
            // Scans every slot by time rather than relying on slot order.
            foreach (var l in ring)
            {
                // A null Source marks a slot never written, because every stored line gets at
                // least "?" as its source.
                if (l.Source is null || l.At < from || l.At > to) continue;
                acc[l.Source] = acc.TryGetValue(l.Source, out var a)
                    ? (a.N + 1, l.At < a.first ? l.At : a.first, l.At < a.first ? l.Text! : a.text)
                    : (1, l.At, l.Text!);
            }
        }
        if (acc.Count == 0) return "nothing written";
        var outp = string.Join(", ", acc.OrderByDescending(k => k.Value.N).Take(max)
            .Select(k => $"{k.Key} {k.Value.N}x '{k.Value.text}'"));
        // With 5 sources and max 3, this appends ", 2 more".
        return outp + (acc.Count > max ? $", {acc.Count - max} more" : "");
    }

    public void Dispose() { }
}
