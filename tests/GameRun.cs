global using Xunit;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SoDLoadFix.Tests;

/// <summary>
/// A game folder of a test's own, run through the start (example/) as a child process, with the
/// settings written into its .cfg as a user would, and commands on standard input.
/// </summary>
public sealed class GameRun
{
    private static readonly string Bin = AppContext.BaseDirectory;
    public readonly string Dir;
    public string Out { get; private set; } = "";

    public GameRun(params string[] settings) : this(Path.Combine(Path.GetTempPath(), "sodloadfix-" + Guid.NewGuid().ToString("N")[..8]), settings) { }

    /// <summary>A game in a folder of the test's choosing.</summary>
    public GameRun(string dir, string[] settings)
    {
        Dir = dir;
        Directory.CreateDirectory(In("BepInEx", "config"));
        Set(settings);
    }

    public string In(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());
    public string Config => In("BepInEx", "config", "alnotra.sod.loadfix.cfg");
    public string PlayerLog => File.ReadAllText(In("Player.log"));
    public string[] Reports => Directory.GetFiles(In("BepInEx", "SoDLoadFix"), "report-*.txt").Order().Select(File.ReadAllText).ToArray();

    /// <summary>Settings as "Section.Key=value": the key's line is changed, or the entry added.</summary>
    public GameRun Set(params string[] settings)
    {
        var lines = File.Exists(Config) ? File.ReadAllLines(Config).ToList() : new List<string>();
        foreach (var s in settings)
        {
            int dot = s.LastIndexOf('.', s.IndexOf('=')), eq = s.IndexOf('=');
            string key = s[(dot + 1)..eq], line = key + " = " + s[(eq + 1)..];
            int at = lines.FindIndex(l => l.StartsWith(key + " = "));
            if (at >= 0) lines[at] = line;
            else lines.AddRange(new[] { "[" + s[..dot] + "]", line });
        }
        File.WriteAllLines(Config, lines);
        return this;
    }

    /// <summary>Installs the DensityMod stand-in, as its build into the plug-ins folder does.</summary>
    public GameRun WithDensityMod()
    {
        Directory.CreateDirectory(In("BepInEx", "plugins", "DensityMod"));
        File.Copy(Path.Combine(Bin, "DensityMod.dll"), In("BepInEx", "plugins", "DensityMod", "DensityMod.dll"), true);
        return this;
    }

    /// <summary>Starts the game, types the commands (one a line), and returns what it printed.</summary>
    public string Run(string commands)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Bin, "example.dll"));
        start.ArgumentList.Add(Dir);
        using var p = Process.Start(start);
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(commands.Replace(";", "\n") + "\n");
        p.StandardInput.Close();
        if (!p.WaitForExit(300_000)) { p.Kill(true); throw new TimeoutException("the game did not quit: " + commands); }
        Out = output.Result + errors.Result;
        Assert.True(p.ExitCode == 0, Out);
        return Out;
    }

    /// <summary>The numbers the first match of a pattern captured, in the text given.</summary>
    public static double[] Numbers(string text, string pattern)
    {
        var m = Regex.Match(text, pattern);
        Assert.True(m.Success, $"no \"{pattern}\" in:\n{text}");
        return m.Groups.Cast<Group>().Skip(1).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
    }

    public static double Number(string text, string pattern) => Numbers(text, pattern)[0];
}
