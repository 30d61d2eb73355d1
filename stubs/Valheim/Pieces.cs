// Stand-in for Valheim's ship, chair (the mast holdfast), the hover and use interfaces, localization and the Game object.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Ship : MonoBehaviour
{
    // The game's own start-up of the ship (sail, rudder, wake) is not rebuilt.
    void Start() { }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Mast", m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, .5f, 0f);

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (!hold && human is Player player) player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        return false;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    readonly Dictionary<string, string> words = new Dictionary<string, string> { ["KEY_Use"] = "E", ["piece_use"] = "Hold" };
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => words.GetValueOrDefault(m.Groups[1].Value, m.Value));
}

// The game's session: logging out and quitting are the host's own work and are not rebuilt.
public class Game : MonoBehaviour
{
    public static Game instance;
    void Awake() => instance = this;
    public void Logout() => Console.WriteLine("Game: logging out.");
    void OnApplicationQuit() => Console.WriteLine("Game: quitting.");
}
