/*
 * Each test runs the plug-in in the start example's stand-in game, with a config folder of its
 * own and the console captured as the loader's log. Tests run one at a time: the Harmony patches
 * and the plug-in's instance are process-wide.
 */
using System;
using System.IO;
using ScoutsMap.Start;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScoutsMap.Tests;

public abstract class GameTest : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("scoutsmap").FullName;
    protected readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;
    private StandInGame game;

    protected GameTest() => Console.SetOut(Log);

    protected string ConfigPath => Path.Combine(Folder, "calsatro.scoutsmap.cfg");

    /// <summary>
    /// The scene with the given config file text (the defaults without it), two frames on.
    /// </summary>
    protected StandInGame Start(string config = null)
    {
        StandInGame.Clear();
        if (config != null)
            File.WriteAllText(ConfigPath, config);
        game = new StandInGame(Folder);
        game.Frames(2);
        return game;
    }

    protected StandInGame Game => game ?? Start();

    public void Dispose()
    {
        StandInGame.Clear();
        Console.SetOut(console);
        Application.version = "0.8.071";
        Directory.Delete(Folder, true);
    }
}
