// Stand-in for Valheim (the game): character profiles and the save folder. Not the game; see README.
using System;
using System.Collections.Generic;
using System.IO;

public enum SaveDataType { World, Character }

public static class FileHelpers
{
	public enum FileSource { Auto, Local, Legacy, Cloud }
	public static bool CloudAndLocalStorageSupported = false;
}

public static class FileSourceHelper
{
	public static bool IsCloud(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Cloud;
	public static bool IsLegacy(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Legacy;
	public static bool IsLocal(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Local;
}

public class SaveFile
{
	public readonly string PathPrimary;
	public SaveFile(string path) => PathPrimary = path;
	public DateTime LastModified => File.GetLastWriteTime(PathPrimary);
}

public class SaveWithBackups
{
	public readonly SaveFile PrimaryFile;
	public SaveWithBackups(SaveFile primary) => PrimaryFile = primary;
	public bool IsDeleted => !File.Exists(PrimaryFile.PathPrimary);
}

// Profiles are files <SaveFolder>/characters/<filename>.fch.
public static class SaveSystem
{
	// Stand-in: the folder the example points at.
	public static string SaveFolder = Path.Combine(Path.GetTempPath(), "valheim-saves");

	internal static string CharacterFolder => Path.Combine(SaveFolder, "characters");
	internal static string ProfilePath(string filename) => Path.Combine(CharacterFolder, filename + ".fch");

	public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
	{
		save = null;
		if (dataType != SaveDataType.Character || string.IsNullOrEmpty(name)) return false;
		string path = ProfilePath(name);
		if (!File.Exists(path)) return false;
		save = new SaveWithBackups(new SaveFile(path));
		return true;
	}

	public static List<PlayerProfile> GetAllPlayerProfiles()
	{
		List<PlayerProfile> profiles = new();
		// Only the local characters folder is listed here, whereas the game also gathers profiles
		// from its cloud and legacy sources.
		if (Directory.Exists(CharacterFolder))
		{
			foreach (string file in Directory.GetFiles(CharacterFolder, "*.fch"))
			{
				PlayerProfile profile = new(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local);
				if (profile.Load()) profiles.Add(profile);
			}
		}
		profiles.Sort((a, b) => string.Compare(a.GetName(), b.GetName(), StringComparison.OrdinalIgnoreCase));
		return profiles;
	}
}

// File: i32 version 1; str name; i32 length; the player's data (Player.Save's package).
public class PlayerProfile
{
	public FileHelpers.FileSource m_fileSource;
	private readonly string m_filename;
	private string m_playerName = "";
	private byte[] m_playerData;

	public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
	{
		m_filename = filename;
		m_fileSource = fileSource == FileHelpers.FileSource.Auto ? FileHelpers.FileSource.Local : fileSource;
	}

	public string GetFilename() => m_filename;
	public string GetName() => m_playerName;
	public void SetName(string name) => m_playerName = name;

	public void SavePlayerData(Player player)
	{
		ZPackage pkg = new ZPackage();
		player.Save(pkg);
		m_playerData = pkg.GetArray();
	}

	public void LoadPlayerData(Player player)
	{
		if (m_playerData != null) player.Load(new ZPackage(m_playerData));
	}

	public bool Save()
	{
		Directory.CreateDirectory(SaveSystem.CharacterFolder);
		using BinaryWriter w = new(File.Create(SaveSystem.ProfilePath(m_filename)));
		w.Write(1);
		w.Write(m_playerName ?? "");
		byte[] data = m_playerData ?? Array.Empty<byte>();
		w.Write(data.Length);
		w.Write(data);
		return true;
	}

	public bool Load()
	{
		string path = SaveSystem.ProfilePath(m_filename);
		if (!File.Exists(path)) return false;
		using BinaryReader r = new(File.OpenRead(path));
		if (r.ReadInt32() != 1) return false;
		m_playerName = r.ReadString();
		int length = r.ReadInt32();
		m_playerData = length > 0 ? r.ReadBytes(length) : null;
		return true;
	}

	public static bool HaveProfile(string name) => File.Exists(SaveSystem.ProfilePath(name));

	public static void RemoveProfile(string name, FileHelpers.FileSource fileSource)
	{
		// fileSource is ignored and only the local .fch file is deleted, whereas the game removes
		// the save from the source it is given.
		string path = SaveSystem.ProfilePath(name);
		if (File.Exists(path)) File.Delete(path);
	}
}
