// Stand-in for Valheim (the game): console, chat, menus' visibility, HUD messages, localization. Not the game; see README.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

// The developer console. Console.Run is the stand-in's entry for a typed line; Jotunn registers into Commands.
public class Console : MonoBehaviour
{
	public static Console instance { get; private set; }
	// Command name → handler; the handler gets the words after the name.
	public static readonly Dictionary<string, Action<string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);
	// Stand-in switch: whether the console window is open.
	public static bool Visible;
	public readonly List<string> Lines = new();

	private void Awake() => instance = this;
	private void OnDestroy() { if (instance == this) instance = null; }

	public static bool IsVisible() => Visible;

	public void Print(string text)
	{
		Lines.Add(text);
		System.Console.Out.WriteLine(text);
	}

	public static void Run(string line)
	{
		string[] words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (words.Length == 0) return;
		if (!Commands.TryGetValue(words[0], out Action<string[]> command))
		{
			Say("Unknown command: " + words[0]);
			return;
		}
		try { command(words[1..]); }
		catch (Exception e) { Say($"{words[0]} failed: {e}"); }
	}

	private static void Say(string text)
	{
		if (instance) instance.Print(text); else System.Console.Out.WriteLine(text);
	}
}

public class Chat : MonoBehaviour
{
	public static Chat instance { get; private set; }
	// Stand-in switch: whether the chat input has the keyboard.
	public bool Focus;
	private void Awake() => instance = this;
	private void OnDestroy() { if (instance == this) instance = null; }
	public bool HasFocus() => Focus;
}

// The pause menu of the game's Hud: Escape in game opens and closes it, unless another window has that key.
public class Menu : MonoBehaviour
{
	public static bool Visible; // the pause menu is open
	public static bool IsVisible() => Visible;

	private void Update()
	{
		if (!ZInput.GetKeyDown(KeyCode.Escape) || !Player.m_localPlayer) return;
		if (!Visible && (Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()
			|| PlayerCustomizaton.IsBarberGuiVisible())) return;
		Visible = !Visible;
	}

	private void OnDestroy() => Visible = false;
}

public class InventoryGui : MonoBehaviour
{
	public static bool Visible; // stand-in switch: the inventory is open
	public static bool IsVisible() => Visible;
}

public class Minimap : MonoBehaviour
{
	public static bool Open; // stand-in switch: the large map is open
	public static bool IsOpen() => Open;
}

public class TextInput : MonoBehaviour
{
	public static bool Visible; // stand-in switch: a text input dialog is open
	public static bool IsVisible() => Visible;
}

public class MessageHud : MonoBehaviour
{
	public enum MessageType { TopLeft = 1, Center = 2 }
}

// $tokens resolved from a dictionary; a token without a word shows as [token], as in the game.
public class Localization
{
	private static Localization m_instance;
	public static Localization instance => m_instance ??= new Localization();

	private readonly Dictionary<string, string> m_translations = new();
	// Texts that carry a $key, so they can be localized again.
	private Dictionary<TMP_Text, string> textMeshStrings = new();

	public void AddWord(string key, string text) => m_translations[key] = text;
	// The language the player chose (the game keeps it in its settings); words are the host's to add.
	private string m_language = "English";
	public string GetSelectedLanguage() => m_language;
	public void SetLanguage(string language) => m_language = language;

	public string Localize(string text)
	{
		if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
		StringBuilder sb = new();
		int i = 0;
		while (i < text.Length)
		{
			if (text[i] != '$') { sb.Append(text[i++]); continue; }
			int end = i + 1;
			while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
			string key = text.Substring(i + 1, end - i - 1);
			if (key.Length == 0) sb.Append('$');
			else sb.Append(m_translations.TryGetValue(key, out string word) ? word : "[" + key + "]");
			i = end;
		}
		return sb.ToString();
	}

	internal void Localize(TMP_Text text)
	{
		textMeshStrings[text] = text.text;
		text.text = Localize(text.text);
	}
}

// Marks a text whose $key the localization resolves and remembers.
public class Localize : MonoBehaviour
{
	private void Awake()
	{
		TMP_Text text = GetComponent<TMP_Text>();
		if (text) Localization.instance.Localize(text);
	}
}

public class UIGamePad : MonoBehaviour
{
	public GameObject m_hint;
}

public class UITooltip : MonoBehaviour { }

namespace GUIFramework
{
	public class GuiInputField : TMP_InputField { }
}
