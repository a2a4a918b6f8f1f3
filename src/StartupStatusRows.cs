using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MiteVik.Startup;

/// <summary>
/// Shows on menu screens, one line each, whether the registered plug-ins started.
/// </summary>
public static class StartupStatusRows
{
    static readonly Dictionary<string, Row> rows = new();
    static GameObject drawer;

    public static void Register(string id, string label, Func<bool> succeeded, ManualLogSource logger)
    {
        // The same id again replaces its row; the drawer is made once.
        rows[id] = new(label, succeeded, logger);
        if (drawer) return;

        drawer = new("MiteVik Startup Status") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(drawer);
        drawer.AddComponent<Drawer>();
    }

    public static void Unregister()
    {
        rows.Clear();
        if (drawer) UnityEngine.Object.Destroy(drawer);
        drawer = null;
    }

    /// <summary>
    /// The status is read each time the row is drawn, since the plug-in sets it after registering.
    /// </summary>
    sealed class Row(string label, Func<bool> succeeded, ManualLogSource logger)
    {
        bool logged;

        internal void Draw(float y)
        {
            var ok = succeeded();
            var text = $"{label} {(ok ? "OK" : "FAILED")}";
            // Only the state that the row first shows is logged.
            if (!logged)
            {
                logged = true;
                logger.LogInfo(text);
            }
            // The HUD row's green and red.
            GUI.color = ok ? new(0x42 / 255f, 1f, 0x23 / 255f) : new(1f, 0x34 / 255f, 0x30 / 255f);
            GUI.Label(new(10f, y, 400f, 22f), text);
        }
    }

    sealed class Drawer : MonoBehaviour
    {
        // Menu screens only: nothing is drawn while a run is on a level.
        void OnGUI()
        {
            if (SemiFunc.RunIsLevel()) return;
            var y = 10f;
            foreach (var row in rows.Values)
            {
                row.Draw(y);
                y += 22f;
            }
        }
    }
}
