// The start: does the host's part of a game run and no more. It makes the game folder's BepInEx
// layout, starts the game's managers, has the chainloader load the plug-ins (this one, and any in
// BepInEx/plugins), then reads commands from standard input, one a line:
//   new NAME CITIZENS | load NAME | play SECONDS | key ctrl+shift+x | menu [KEY] | cancel | leave | quit
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAMEFOLDER");
    return 2;
}
Paths.SetGameRoot(args[0]);
Application.dataPath = Paths.GameRootPath;
Logger.Listeners.Add(new ConsoleLogListener());
Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
Game.Boot();
IL2CPPChainloader.Instance.Execute(typeof(SoDLoadFix.Plugin));

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "new":
                MainMenuController.Instance.NewCity(words[1], int.Parse(words[2], CultureInfo.InvariantCulture));
                Arrive(words[1]);
                break;
            case "load":
                if (MainMenuController.Instance.LoadCity(words[1])) Arrive(words[1]);
                else Say("no city file " + MainMenuController.CityFile(words[1]));
                break;
            case "play": PlayerLoop.Run(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "key": Input.Hold(words[1].Split('+').Select(Key).ToArray()); break;
            case "menu": Menu(words.Length > 1 ? words[1] : null); break;
            case "cancel": CasePanelController.Instance.OnCancelCustomFact(); break;
            case "leave":
                MainMenuController.Instance.Leave();
                PlayerLoop.Frame();
                break;
            case "quit": return Quit();
            default: Say("unknown command: " + line); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException)
    {
        Say($"could not read \"{line}\": {e.Message}");
    }
}
return Quit();

static void Say(string text) => Console.WriteLine("[host] " + text);

static void Arrive(string name)
{
    var clock = Stopwatch.StartNew();
    if (PlayerLoop.RunUntil(() => SessionData.Instance.startedGame, 900)) Say($"arrived in {name} after {clock.Elapsed.TotalSeconds:0.0} s");
    else Say($"{name} did not finish loading");
}

static KeyCode Key(string name) => name.ToLowerInvariant() switch
{
    "ctrl" => KeyCode.LeftControl,
    "shift" => KeyCode.LeftShift,
    "alt" => KeyCode.LeftAlt,
    _ => Enum.Parse<KeyCode>(name, true)
};

// The Quick Menu: the entries shown now, or the one named run.
static void Menu(string key)
{
    var shown = SoDLoadFix.QuickMenuHook.Entries().Select(e => (e.key, text: e.text(), e.run)).Where(e => e.text != null).ToList();
    if (key == null)
    {
        if (shown.Count == 0) Say("menu: nothing");
        foreach (var e in shown) Say($"menu: {e.key}: {e.text}");
        return;
    }
    var entry = shown.FirstOrDefault(e => e.key == key);
    if (entry.run == null) { Say("no menu entry " + key); return; }
    entry.run();
    Say("ran " + key);
}

static int Quit()
{
    PlayerLoop.Quit();
    return 0;
}
