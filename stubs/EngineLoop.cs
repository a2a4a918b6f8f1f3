// Stand-in for Unity's player loop: the host steps each frame by hand.
using System.Reflection;
using TMPro;

namespace UnityEngine;

public static class EngineLoop
{
    internal static readonly List<Component> live = new();
    internal static readonly List<Object> doomed = new();
    // What OnGUI drew in the last frame, and the label that the host clicks in the next one.
    public static readonly List<(string Text, Color Color)> drawn = new();
    public static string click;

    public static void Step(float seconds = 0.05f)
    {
        Time.unscaledTime += seconds;
        foreach (var behaviour in Active().Where(behaviour => !behaviour.started))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        foreach (var behaviour in Active()) Send(behaviour, "Update");
        foreach (var behaviour in Active()) Send(behaviour, "LateUpdate");
        foreach (var text in Active().OfType<TextMeshProUGUI>()) text.Rebuild();
        drawn.Clear();
        foreach (var behaviour in Active()) Send(behaviour, "OnGUI");
        click = null;
        // OnDestroy may destroy more, which ends in the same frame.
        while (doomed.Count > 0)
        {
            var obj = doomed[0];
            doomed.RemoveAt(0);
            if (obj) obj.End();
        }
    }

    static List<Behaviour> Active() => live.OfType<Behaviour>().Where(behaviour => behaviour.isActiveAndEnabled).ToList();

    // Unity finds its messages by name, private ones too.
    internal static void Send(Component target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
}
