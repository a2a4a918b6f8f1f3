using System.Text.RegularExpressions;
using MiteVik.MapMoneyCounter;
using UnityEngine;
using Xunit;

// Harmony patches and the plug-in's tracker are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test reads the log from a clean console and ends by destroying everything it made.
public abstract class World : IDisposable
{
    protected readonly StringWriter log = new();
    protected Plugin plugin;

    protected World() => Console.SetOut(log);

    // The level first, so what is priced there before the plug-in starts is only found by its sweep.
    protected void Play()
    {
        Host.StartLevel();
        plugin = Host.Load();
    }

    public void Dispose()
    {
        foreach (var component in UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(component.gameObject);
        EngineLoop.Step();
        SemiFunc.multiplayer = SemiFunc.runIsLevel = false;
        Time.timeScale = 1f;
    }

    // Steps one frame and returns the row's amounts: left, extracted, lost.
    protected static string Totals(float seconds = 0.25f)
    {
        EngineLoop.Step(seconds);
        return string.Join(" ", Regex.Matches(Host.Row.GetParsedText(), @"\$([\d,]+)").Select(match => match.Groups[1].Value));
    }

    // A guest holds a rise in loss back for 0.45 s, so the second sample shows it.
    protected static string Settled()
    {
        Totals(0.5f);
        return Totals(0.5f);
    }
}
