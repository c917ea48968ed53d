// Stand-in for Valheim (the game): the start scene's character select and creator, and the barber. Not the game; see README.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// The start scene. Its buttons are wired at Start; the scene's other buttons by name: m_selectCharacterPanel
// "BottomWindow/Back", a Button "Cancel" under m_newCharacterPanel, Buttons "Yes"/"No" under m_removeCharacterDialog.
public class FejdStartup : MonoBehaviour
{
	private static FejdStartup m_instance;
	public static FejdStartup instance => m_instance;
	// Stand-in: the profile OnCharacterStart chose (the game hands it to Game and loads the world).
	public static PlayerProfile ChosenProfile;

	public GameObject m_characterSelectScreen;
	public GameObject m_selectCharacterPanel;
	public GameObject m_newCharacterPanel;
	public GameObject m_newCharacterError;
	public GameObject m_removeCharacterDialog;
	public Button m_csStartButton;
	public Button m_csNewBigButton;
	public Button m_csNewButton;
	public Button m_csRemoveButton;
	public Button m_csLeftButton;
	public Button m_csRightButton;
	public Button m_csNewCharacterDone;
	public GuiInputField m_csNewCharacterName;
	public TMP_Text m_csName;
	public TMP_Text m_csFileSource;
	public GameObject m_worldListElement;
	public RectTransform m_worldListRoot;
	public float m_worldListElementStep = 28f;
	public GameObject m_mainCamera;
	public Transform m_cameraMarkerCharacter;
	public Transform m_characterPreviewPoint;
	public GameObject m_playerPrefab;

	private List<PlayerProfile> m_profiles;
	private int m_profileIndex;
	private GameObject m_playerInstance;
	private Vector3 camSpeed = Vector3.zero;
	private Vector3 camRotSpeed = Vector3.zero;

	private void Awake() => m_instance = this;

	private void OnDestroy()
	{
		if (m_instance == this) m_instance = null;
	}

	private void Start()
	{
		Wire(m_csStartButton, OnCharacterStart);
		Wire(m_csNewButton, OnCharacterNew);
		Wire(m_csNewBigButton, OnCharacterNew);
		Wire(m_csNewCharacterDone, OnNewCharacterDone);
		Wire(m_csLeftButton, OnCharacterLeft);
		Wire(m_csRightButton, OnCharacterRight);
		Wire(m_csRemoveButton, OnCharacterRemove);
		Wire(m_selectCharacterPanel ? m_selectCharacterPanel.transform.Find("BottomWindow/Back")?.GetComponent<Button>() : null, OnSelelectCharacterBack);
		Wire(Named(m_newCharacterPanel, "Cancel"), OnNewCharacterCancel);
		Wire(Named(m_removeCharacterDialog, "Yes"), OnCharacterRemoveYes);
		Wire(Named(m_removeCharacterDialog, "No"), OnCharacterRemoveNo);
	}

	private static void Wire(Button button, UnityAction action)
	{
		if (button) button.onClick.AddListener(action);
	}

	private static Button Named(GameObject root, string name)
	{
		if (!root) return null;
		foreach (Button button in root.GetComponentsInChildren<Button>(true))
			if (button.name == name) return button;
		return null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (m_characterSelectScreen && m_characterSelectScreen.activeSelf && m_mainCamera && m_cameraMarkerCharacter)
			UpdateCamera(Time.deltaTime, m_cameraMarkerCharacter);
	}

	// The camera eases towards the target, its speeds kept in camSpeed and camRotSpeed.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateCamera(float dt, Transform target)
	{
		if (dt <= 0f) return;
		Transform cam = m_mainCamera.transform;
		Vector3 p = cam.position, t = target.position;
		cam.position = new Vector3(Damp(p.x, t.x, ref camSpeed.x, dt), Damp(p.y, t.y, ref camSpeed.y, dt), Damp(p.z, t.z, ref camSpeed.z, dt));
		Vector3 r = cam.rotation.eulerAngles, s = target.rotation.eulerAngles;
		cam.rotation = Quaternion.Euler(DampAngle(r.x, s.x, ref camRotSpeed.x, dt), DampAngle(r.y, s.y, ref camRotSpeed.y, dt), DampAngle(r.z, s.z, ref camRotSpeed.z, dt));
	}

	private static float DampAngle(float current, float target, ref float speed, float dt) =>
		Damp(current, current + Mathf.DeltaAngle(current, target), ref speed, dt);

	// Unity's SmoothDamp with a smooth time of 0.5 s.
	private static float Damp(float current, float target, ref float speed, float dt)
	{
		const float smoothTime = 0.5f;
		float omega = 2f / smoothTime;
		float x = omega * dt;
		float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
		float change = current - target;
		float temp = (speed + omega * change) * dt;
		speed = (speed - omega * temp) * exp;
		float output = target + (change + temp) * exp;
		if (target - current > 0f == output > target)
		{
			output = target;
			speed = 0f;
		}
		return output;
	}

	public Player GetPreviewPlayer() => m_playerInstance ? m_playerInstance.GetComponent<Player>() : null;

	// The main menu's Start game: the character select screen.
	public void OnStartGame()
	{
		m_characterSelectScreen.SetActive(true);
		m_selectCharacterPanel.SetActive(true);
		m_newCharacterPanel.SetActive(false);
		if (m_removeCharacterDialog) m_removeCharacterDialog.SetActive(false);
		m_profiles = null;
		SetSelectedProfile(ChosenProfile?.GetFilename());
	}

	public void OnSelelectCharacterBack()
	{
		m_characterSelectScreen.SetActive(false);
		ClearCharacterPreview();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateCharacterList()
	{
		m_profiles ??= SaveSystem.GetAllPlayerProfiles();
		m_profileIndex = Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1);
		if (m_profiles.Count == 0) m_profileIndex = 0;
		bool any = m_profiles.Count > 0;
		m_csRemoveButton.gameObject.SetActive(any);
		m_csStartButton.gameObject.SetActive(any);
		m_csNewButton.gameObject.SetActive(any);
		m_csNewBigButton.gameObject.SetActive(!any);
		m_csLeftButton.interactable = m_profileIndex > 0;
		m_csRightButton.interactable = m_profileIndex < m_profiles.Count - 1;
		if (any)
		{
			PlayerProfile profile = m_profiles[m_profileIndex];
			m_csName.text = profile.GetName();
			m_csName.gameObject.SetActive(true);
			m_csFileSource.gameObject.SetActive(FileHelpers.CloudAndLocalStorageSupported);
			m_csFileSource.text = profile.m_fileSource.ToString();
			SetupCharacterPreview(profile);
		}
		else
		{
			m_csName.gameObject.SetActive(false);
			m_csFileSource.gameObject.SetActive(false);
			ClearCharacterPreview();
		}
	}

	private void SetSelectedProfile(string filename)
	{
		m_profiles ??= SaveSystem.GetAllPlayerProfiles();
		m_profileIndex = 0;
		for (int i = 0; i < m_profiles.Count; i++)
			if (m_profiles[i].GetFilename() == filename) { m_profileIndex = i; break; }
		UpdateCharacterList();
	}

	// A player from the prefab at the preview point, kept off the network, loaded from the profile (null: a fresh one).
	private void SetupCharacterPreview(PlayerProfile profile)
	{
		ClearCharacterPreview();
		Vector3 pos = m_characterPreviewPoint ? m_characterPreviewPoint.position : Vector3.zero;
		Quaternion rot = m_characterPreviewPoint ? m_characterPreviewPoint.rotation : Quaternion.identity;
		ZNetView.m_forceDisableInit = true;
		GameObject go;
		try { go = Instantiate(m_playerPrefab, pos, rot); }
		finally { ZNetView.m_forceDisableInit = false; }
		Rigidbody body = go.GetComponent<Rigidbody>();
		if (body) Destroy(body);
		profile?.LoadPlayerData(go.GetComponent<Player>());
		m_playerInstance = go;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ClearCharacterPreview()
	{
		if (m_playerInstance) Destroy(m_playerInstance);
		m_playerInstance = null;
	}

	public void OnCharacterLeft()
	{
		if (m_profileIndex > 0) m_profileIndex--;
		UpdateCharacterList();
	}

	public void OnCharacterRight()
	{
		if (m_profiles != null && m_profileIndex < m_profiles.Count - 1) m_profileIndex++;
		UpdateCharacterList();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnCharacterNew()
	{
		m_newCharacterPanel.SetActive(true);
		m_selectCharacterPanel.SetActive(false);
		SetupCharacterPreview(null);
		m_newCharacterError.SetActive(false);
		m_csNewCharacterName.text = "";
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnNewCharacterDone()
	{
		string name = m_csNewCharacterName.text.Trim();
		string filename = name.ToLowerInvariant();
		Player player = GetPreviewPlayer();
		if (name.Length < 3 || PlayerProfile.HaveProfile(filename) || !player)
		{
			m_newCharacterError.SetActive(true);
			return;
		}
		PlayerProfile profile = new(filename, FileHelpers.FileSource.Local);
		profile.SetName(name);
		profile.SavePlayerData(player);
		profile.Save();
		m_selectCharacterPanel.SetActive(true);
		m_newCharacterPanel.SetActive(false);
		m_profiles = null;
		SetSelectedProfile(filename);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnNewCharacterCancel()
	{
		m_selectCharacterPanel.SetActive(true);
		m_newCharacterPanel.SetActive(false);
		UpdateCharacterList();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnCharacterStart()
	{
		if (m_profiles == null || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
		ChosenProfile = m_profiles[m_profileIndex];
		m_characterSelectScreen.SetActive(false);
	}

	public void OnCharacterRemove()
	{
		if (m_profiles == null || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
		m_removeCharacterDialog.SetActive(true);
	}

	public void OnCharacterRemoveYes()
	{
		m_removeCharacterDialog.SetActive(false);
		if (m_profiles == null || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
		PlayerProfile profile = m_profiles[m_profileIndex];
		PlayerProfile.RemoveProfile(profile.GetFilename(), profile.m_fileSource);
		m_profiles.RemoveAt(m_profileIndex);
		UpdateCharacterList();
	}

	public void OnCharacterRemoveNo() => m_removeCharacterDialog.SetActive(false);
}

// The creator's look controls (inside m_newCharacterPanel: edits FejdStartup's preview player) and, with
// m_barberGui set, the barber (edits the local player; shown while m_rootPanel is active).
public class PlayerCustomizaton : MonoBehaviour
{
	public static PlayerCustomizaton m_barberInstance;

	public Color m_skinColor0 = Color.white;
	public Color m_skinColor1 = Color.white;
	public Color m_hairColor0 = Color.white;
	public Color m_hairColor1 = Color.white;
	public float m_hairMaxLevel = 1f;
	public float m_hairMinLevel = 0.1f;
	public TMP_Text m_selectedBeard;
	public TMP_Text m_selectedHair;
	public Slider m_skinHue;
	public Slider m_hairLevel;
	public Slider m_hairTone;
	public Toggle m_maleToggle;
	public Toggle m_femaleToggle;
	public ItemDrop m_noHair;
	public ItemDrop m_noBeard;
	public GameObject m_barberGui;
	public GameObject m_rootPanel;
	public Button m_apply;
	public Button m_cancel;

	private List<ItemDrop> m_hairs;
	private List<ItemDrop> m_beards;
	// The barber's look when it opened, for Cancel.
	private bool m_shown;
	private string m_oldHair, m_oldBeard;
	private Vector3 m_oldHairColor, m_oldSkinColor;
	private float m_oldTone, m_oldLevel, m_oldHue;
	private static readonly FieldInfo SkinColor = typeof(Player).GetField("m_skinColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

	private void Start()
	{
		if (!m_barberGui) return;
		m_barberInstance = this;
		if (m_apply) m_apply.onClick.AddListener(OnApply);
		if (m_cancel) m_cancel.onClick.AddListener(OnCancel);
	}

	private void OnDestroy()
	{
		if (m_barberInstance == this) m_barberInstance = null;
	}

	// The creator opens with the male body chosen.
	private void OnEnable()
	{
		if (m_barberGui) return;
		if (m_maleToggle) m_maleToggle.SetIsOnWithoutNotify(true);
		if (m_femaleToggle) m_femaleToggle.SetIsOnWithoutNotify(false);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static bool IsBarberGuiVisible() =>
		m_barberInstance && m_barberInstance.m_rootPanel && m_barberInstance.m_rootPanel.activeInHierarchy;

	// Hairs and beards: ObjectDB items whose names start with "Hair" / "Beard", the "none" ones first.
	private bool LoadHair()
	{
		if (m_hairs != null) return true;
		if (!ObjectDB.instance) return false;
		m_hairs = Items("Hair", m_noHair);
		m_beards = Items("Beard", m_noBeard);
		return true;
	}

	private static List<ItemDrop> Items(string prefix, ItemDrop none)
	{
		List<ItemDrop> items = new();
		foreach (GameObject go in ObjectDB.instance.m_items)
		{
			ItemDrop item = go ? go.GetComponent<ItemDrop>() : null;
			// Hairs and beards are picked by prefab name prefix alone, whereas the game takes them
			// from the ObjectDB items of the customization item type, which this stub's ItemType
			// lacks.
			if (item && go.name.StartsWith(prefix) && item != none) items.Add(item);
		}
		items.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		if (none) items.Insert(0, none);
		return items;
	}

	private Player GetPlayer()
	{
		if (m_barberGui) return Player.m_localPlayer;
		FejdStartup fs = GetComponentInParent<FejdStartup>();
		if (!fs) fs = FejdStartup.instance;
		return fs ? fs.GetPreviewPlayer() : Player.m_localPlayer;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (m_barberGui && !IsBarberGuiVisible())
		{
			m_shown = false;
			return;
		}
		if (!LoadHair()) return;
		Player player = GetPlayer();
		if (!player) return;
		if (m_barberGui && !m_shown)
		{
			m_shown = true;
			m_oldHair = player.GetHair();
			m_oldBeard = player.GetBeard();
			m_oldHairColor = player.GetHairColor();
			m_oldSkinColor = SkinColor != null ? (Vector3)SkinColor.GetValue(player) : Vector3.one;
			m_oldTone = m_hairTone ? m_hairTone.value : 0f;
			m_oldLevel = m_hairLevel ? m_hairLevel.value : 0f;
			m_oldHue = m_skinHue ? m_skinHue.value : 0f;
		}
		if (m_selectedHair) m_selectedHair.text = Localization.instance.Localize(GetHair());
		if (m_selectedBeard) m_selectedBeard.text = Localization.instance.Localize(GetBeard());
		// The creator sets the colours every frame; the barber once a slider has moved since it opened.
		if (m_hairTone && m_hairLevel && (!m_barberGui || m_hairTone.value != m_oldTone || m_hairLevel.value != m_oldLevel))
			player.SetHairColor(Vec(Color.Lerp(m_hairColor0, m_hairColor1, m_hairTone.value) * Mathf.Lerp(m_hairMinLevel, m_hairMaxLevel, m_hairLevel.value)));
		if (m_skinHue && (!m_barberGui || m_skinHue.value != m_oldHue))
			player.SetSkinColor(Vec(Color.Lerp(m_skinColor0, m_skinColor1, m_skinHue.value)));
		if (!m_barberGui && m_maleToggle && m_femaleToggle)
		{
			int model = m_femaleToggle.isOn ? 1 : 0;
			if (player.GetPlayerModel() != model) SetPlayerModel(model);
		}
	}

	private static Vector3 Vec(Color c) => new Vector3(c.r, c.g, c.b);

	public void SetPlayerModel(int index)
	{
		Player player = GetPlayer();
		if (!player) return;
		player.SetPlayerModel(index);
		if (index == 1 && m_noBeard) player.SetBeard(m_noBeard.gameObject.name);
	}

	private string GetHair() => LoadHair() && m_hairs.Count > 0 ? m_hairs[Index(m_hairs, GetPlayer()?.GetHair())].m_itemData.m_shared.m_name : "";
	private string GetBeard() => LoadHair() && m_beards.Count > 0 ? m_beards[Index(m_beards, GetPlayer()?.GetBeard())].m_itemData.m_shared.m_name : "";

	private static int Index(List<ItemDrop> items, string name)
	{
		for (int i = 0; i < items.Count; i++)
			if (items[i].gameObject.name == name) return i;
		return 0;
	}

	private void Step(bool hair, int delta)
	{
		Player player = GetPlayer();
		if (!player || !LoadHair()) return;
		List<ItemDrop> items = hair ? m_hairs : m_beards;
		int index = Index(items, hair ? player.GetHair() : player.GetBeard()) + delta;
		if (index < 0 || index >= items.Count) return;
		if (hair) player.SetHair(items[index].gameObject.name);
		else player.SetBeard(items[index].gameObject.name);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnHairLeft() => Step(true, -1);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnHairRight() => Step(true, 1);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnBeardLeft() => Step(false, -1);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnBeardRight() => Step(false, 1);

	// The barber: Cancel puts the look back, both close the window.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnCancel()
	{
		Player player = GetPlayer();
		if (player && m_shown)
		{
			player.SetHair(m_oldHair);
			player.SetBeard(m_oldBeard);
			player.SetHairColor(m_oldHairColor);
			player.SetSkinColor(m_oldSkinColor);
		}
		Hide();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnApply() => Hide();

	private void Hide()
	{
		m_shown = false;
		if (m_rootPanel) m_rootPanel.SetActive(false);
	}
}
