// Stand-in for Valheim's GUI as the mod sees it: Localization, the message HUD (it records texts and
// prints nothing) and the menus, chat, console, map and camera that decide whether the player takes
// input. No GUI is drawn, so every menu is closed and nothing has focus.
using System.Collections.Generic;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Fills in the key bound to Use, "E"; other tokens stay as they are.</summary>
    public string Localize(string text) => text.Replace("$KEY_Use", "E");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;
    /// <summary>Host-only: the texts shown, oldest first.</summary>
    public List<string> m_messages = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(text);
    }
}

public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    public bool IsVisible() => false;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}

public static class GameCamera
{
    public static bool InFreeFly() => false;
}

public static class PlayerCustomizaton
{
    public static bool IsBarberGuiVisible() => false;
}

public class Hud : MonoBehaviour
{
    public class BuildHud
    {
        public bool SearchFieldFocused => false;
    }

    public static Hud instance;
    public BuildHud m_buildUi = new();
}
