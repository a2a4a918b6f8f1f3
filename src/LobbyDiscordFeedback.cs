using HarmonyLib;
using UnityEngine;

namespace MiteVik.Lobby;

/// <summary>
/// Adds a feedback link to the lobby menu page; the link goes away with the page.
/// </summary>
[HarmonyPatch(typeof(MenuPageLobby), "Start")]
internal static class LobbyDiscordFeedback
{
    // The author's invite code goes after the host.
    const string InviteUrl = "https://discord.gg/";

    static void Postfix(MenuPageLobby __instance) => __instance.gameObject.AddComponent<FeedbackLink>();

    sealed class FeedbackLink : MonoBehaviour
    {
        // Bottom-left corner of the screen.
        void OnGUI()
        {
            if (GUI.Button(new(10f, Screen.height - 40f, 220f, 30f), "FEEDBACK ON DISCORD"))
                Application.OpenURL(InviteUrl);
        }
    }
}
