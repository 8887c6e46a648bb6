// Stand-in for the game (Valheim): the cart, the player, on-screen messages and localization.
using System;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"{type}: {msg}");
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static readonly Localization instance = new();

    public string Localize(string text) => text.Replace("$KEY_AltPlace", "LeftShift").Replace("$KEY_Use", "E");
}

public class Vagon : MonoBehaviour
{
    private Humanoid user;

    private void Awake()
    {
    }

    public string GetHoverText() => Localization.instance.Localize("Cart\n[<color=yellow><b>$KEY_Use</b></color>] Use");

    // Attaches the cart to the character, or lets it go.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        user = user ? null : character;
        return true;
    }

    public bool InUse() => user;
}
