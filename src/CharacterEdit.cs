/*
 * Adds an Edit button to the character select screen that reopens the game's new character menu
 * for the selected profile, then saves the new name and the preview character's appearance back
 * into that profile. CharacterEdit keeps static state: while `editing` is set, the New, Done and
 * Cancel patches turn the game's handlers toward editing, and the name field's rules are swapped
 * for a custom validator until End puts them back. While the preview loads, the Load and
 * ReadByteArray patches capture the profile's saved health and byte array. The Save, Write and
 * GetHealth patches use them while that preview is saved. Enabled keeps the button hidden when one
 * of the listed other editors is loaded.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

namespace BodyReplacer
{
    // Character editing: an Edit button next to Remove that reopens the new character menu for an existing profile.
    internal static class CharacterEdit
    {
        /// <summary>
        /// Used both as the field's characterLimit and as the NameValidator's length check.
        /// </summary>
        private const int NameLimit = 20;

        // The Edit button - a copy of the Remove button.
        private static Button editButton;

        // These are what lets the rest of the patches know the new character menu is editing instead of creating one.
        private static PlayerProfile editing;
        /// <summary>
        /// The name field's own settings, captured by Edit only when no edit is in progress, so a
        /// second Edit never records the custom settings as the originals.
        /// </summary>
        private static int limit;
        private static TMPro.TMP_InputField.ContentType contentType;
        private static TMPro.TMP_InputField.CharacterValidation validation;
        private static TMPro.TMP_InputValidator validator;
        private static NameValidator nameValidator;
        private static TMPro.TMP_Text errorText;
        /// <summary>
        /// Null means ShowError hasn't changed the error text yet; only the first change is
        /// recorded.
        /// </summary>
        private static string errorTextBefore;
        private static string errorKeyBefore;

        // The edited profile's own health and build bar, read from its file while the preview loads, so that saving
        // the preview character keeps them.
        private static bool reading;
        /// <summary>
        /// The package passed to Player.Load during Edit's preview setup; ReadBytes only accepts
        /// arrays read from this package.
        /// </summary>
        private static ZPackage loading;
        /// <summary>
        /// Stays null when no positive, non-NaN health was read.
        /// </summary>
        private static float? savedHealth;
        private static byte[] savedBuildBar;
        /// <summary>
        /// Set only for the duration of SavePlayerData in Done, so the Saving and Health hooks act
        /// on the preview player and on no other character.
        /// </summary>
        private static Player saving;
        private static ZPackage savingInto;

        internal static bool Enabled
        {
            get
            {
                // Checked once and cached; each listed plugin that is loaded logs its own warning.
                if (!enabled.HasValue)
                {
                    enabled = true;
                    foreach (string other in OtherEditors)
                    {
                        if (!Chainloader.PluginInfos.TryGetValue(other, out PluginInfo info)) continue;
                        enabled = false;
                        BodyReplacerMod.Log.LogWarning($"Another character editor is installed ({info.Metadata.Name} {info.Metadata.Version}), so BodyReplacer's own character editing is off. Remove it to use BodyReplacer's.");
                    }
                }
                return enabled.Value;
            }
        }
        private static bool? enabled;

        /// <summary>
        /// Runs after every character list update; the button is cloned from Remove once, then only
        /// its visibility is refreshed.
        /// </summary>
        internal static void ShowButton(FejdStartup fs)
        {
            if (!Enabled || !fs.m_csRemoveButton || !fs.m_selectCharacterPanel) return;
            if (!editButton)
            {
                Button button = editButton = UnityEngine.Object.Instantiate(fs.m_csRemoveButton, fs.m_selectCharacterPanel.transform);
                button.name = "Zalrotro Edit";
                // A fresh event, so the click no longer carries the Remove button's handlers.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Edit(fs));
                NativeStyle.Unlocalize(button, true, true);
                Transform hint = button.transform.Find("gamepad_hint");
                if (hint) hint.gameObject.SetActive(false);
                TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (label) label.text = Translations.Text("Edit");

                RectTransform rect = (RectTransform)button.transform; // Set explicitly instead of keeping the Remove button's layout.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(110, 46);
                rect.anchoredPosition = new Vector2(340, 142);
            }
            // Shown only while Remove is shown and the other character select view isn't open.
            editButton.gameObject.SetActive(fs.m_csRemoveButton.gameObject.activeSelf && !CharacterSelect.Shown);
        }

        internal static void Edit(FejdStartup fs)
        {
            List<PlayerProfile> profiles = Profiles(fs);
            int index = ProfileIndex(fs);
            // An empty or missing list, or an index outside it, leaves the screen unchanged.
            if (profiles == null || index < 0 || index >= profiles.Count) return;
            TMPro.TMP_InputField field = fs.m_csNewCharacterName;
            // On a repeated Edit the field already holds the custom rules, so capturing them again
            // would lose the game's.
            if (editing == null)
            {
                limit = field.characterLimit;
                contentType = field.contentType; // Save the game's rules - these get put back when we're done.
                validation = field.characterValidation;
                validator = field.inputValidator;
            }
            editing = profiles[index];
            fs.m_newCharacterPanel.SetActive(true);
            fs.m_selectCharacterPanel.SetActive(false);
            fs.m_newCharacterError.SetActive(false);
            // One validator instance is created and reused for every edit.
            if (!nameValidator) nameValidator = ScriptableObject.CreateInstance<NameValidator>();
            field.contentType = TMPro.TMP_InputField.ContentType.Custom;
            field.characterValidation = TMPro.TMP_InputField.CharacterValidation.CustomValidator;
            field.inputValidator = nameValidator;
            field.characterLimit = NameLimit;
            field.text = editing.GetName();

            SetTitle(fs);
            savedHealth = null;
            savedBuildBar = null;
            // `reading` lets Loading act only inside SetupCharacterPreview; the finally clears it
            // and `loading` even if the preview setup throws.
            reading = true;
            try { SetupCharacterPreview(fs, editing); } // The preview character gets values from this profile instead of the default one.
            finally { reading = false; loading = null; }
            GameObject preview = PlayerInstance(fs);
            Player previewPlayer = preview ? preview.GetComponent<Player>() : null;
            PlayerCustomizaton customization = fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
            // Runs after the preview exists, since the controls are matched against it.
            if (previewPlayer && customization) StyleFork.MatchControls(customization, previewPlayer); // Brings the customization controls in line with the loaded character.
        }

        // The new character menu's Done button: returns whether the game's own handler should run.
        internal static bool Done(FejdStartup fs)
        {
            // Returning true lets the game's Done handler create a new character as usual.
            if (editing == null) return true;
            PlayerProfile profile = editing;
            // Trimmed before the length check, so "  Al " becomes "Al", which has 2 characters and
            // is refused.
            string name = fs.m_csNewCharacterName.text.Trim();
            GameObject preview = PlayerInstance(fs);
            Player player = preview ? preview.GetComponent<Player>() : null;
            // Returning false also blocks the game's handler, so nothing is created while editing.
            if (!player)
            {
                BodyReplacerMod.Log.LogWarning("Character edit: no preview character to save.");
                return false;
            }
            if (name.Length < 3)
            {
                ShowError(fs, "bodyreplacer_name_too_short");
                return false; // The menu stays open.
            }
            profile.SetName(name);
            // The finally clears both `saving` and `savingInto`, so later saves of other players
            // aren't altered.
            saving = player;
            try { profile.SavePlayerData(player); } // Saves the preview character's appearance to the profile
            finally { saving = null; savingInto = null; }
            profile.Save();
            BodyReplacerMod.Log.LogInfo($"Character edited: {profile.GetFilename()}");
            // End restores the name field before the panels are switched back.
            End(fs);
            fs.m_selectCharacterPanel.SetActive(true);
            fs.m_newCharacterPanel.SetActive(false);
            // Writes through the field reference, setting the game's private list itself to null.
            Profiles(fs) = null; // The names, and with them the order, may have changed - read them fresh.
            // The profile is reselected by filename, since its position in the list may have
            // moved.
            SetSelectedProfile(fs, profile.GetFilename());
            return false;
        }

        internal static void Cancel(FejdStartup fs)
        {
            // A prefix only: the game's cancel handler still runs afterwards.
            if (editing != null) End(fs);
        }

        // The new character screen's title is registered with the localization so it stays translated.
        internal static void SetTitle(FejdStartup fs)
        {
            TMPro.TMP_Text text = Title(fs);
            if (!text)
            {
                // The panel's texts are logged once per session, to help find the title when its
                // lookup fails.
                if (!titleMissingLogged && fs.m_newCharacterPanel)
                {
                    titleMissingLogged = true;
                    List<string> texts = new List<string>();
                    foreach (TMPro.TMP_Text found in fs.m_newCharacterPanel.GetComponentsInChildren<TMPro.TMP_Text>(true)) texts.Add($"{found.transform.parent?.name}/{found.name} \"{found.text}\"");
                    BodyReplacerMod.Log.LogWarning($"Character edit: the new character screen's title wasn't found; its texts: {string.Join(", ", texts)}");
                }
                return;
            }
            string key = Translations.KeyOf("Character Edit");
            // Registering "$key" in the localization's text table lets a language change
            // re-translate the title.
            if (Localization.instance is Localization localization) TextKeys(localization)[text] = "$" + key;
            text.text = Translations.T(key);
        }
        private static bool titleMissingLogged;

        /// <summary>
        /// Looks first for a text named "Topic" under the Done button's parent, then for a direct
        /// "Topic" child of the panel.
        /// </summary>
        private static TMPro.TMP_Text Title(FejdStartup fs)
        {
            Transform buttons = fs.m_csNewCharacterDone ? fs.m_csNewCharacterDone.transform.parent : null;
            if (buttons)
            {
                foreach (TMPro.TMP_Text text in buttons.GetComponentsInChildren<TMPro.TMP_Text>(true))
                {
                    if (text.name == "Topic") return text;
                }
            }
            return fs.m_newCharacterPanel ? fs.m_newCharacterPanel.transform.Find("Topic")?.GetComponent<TMPro.TMP_Text>() : null;
        }

        private static void ShowError(FejdStartup fs, string key)
        {
            // The error message's text is found inside the game's error object; without it nothing
            // is shown.
            TMPro.TMP_Text text = fs.m_newCharacterError ? fs.m_newCharacterError.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
            if (!text) return;
            Dictionary<TMPro.TMP_Text, string> keys = Localization.instance != null ? TextKeys(Localization.instance) : null;
            if (errorTextBefore == null)
            {
                errorText = text;
                errorTextBefore = text.text;
                // When the text has no registered key, TryGetValue leaves errorKeyBefore null and
                // End restores the plain text instead.
                keys?.TryGetValue(text, out errorKeyBefore);
            }
            if (keys != null) keys[text] = "$" + key;
            text.text = Translations.T(key);
            fs.m_newCharacterError.SetActive(true);
        }

        // Creating a new character...
        internal static void New(FejdStartup fs)
        {
            // Runs before the game opens the menu, so a new character starts with the game's own
            // name rules.
            if (editing != null) End(fs);
        }

        // While the edited profile's preview loads, its saved health is read ahead without moving the package's position.
        internal static void Loading(ZPackage pkg)
        {
            if (!reading) return;
            loading = pkg;
            // The position is restored in the finally, so Player.Load still reads the package from
            // where it started.
            int saved = pkg.GetPos();
            try
            {
                // The first int is compared with 7: at 7 or more one float is skipped before the
                // health float; below 7 the health float comes first.
                if (pkg.ReadInt() >= 7) pkg.ReadSingle();
                float health = pkg.ReadSingle();
                // Zero, negative and NaN values leave savedHealth null.
                if (health > 0 && !float.IsNaN(health)) savedHealth = health;
            }
            finally { pkg.SetPos(saved); }
        }

        internal static void Loaded()
        {
            // Called from a finalizer, so it runs even when Player.Load throws.
            loading = null;
        }

        // Byte arrays read from the edited profile's package are kept as its build bar.
        internal static void ReadBytes(ZPackage pkg, byte[] bytes)
        {
            // Each array read from that package replaces the previous one, so the last one read
            // during loading is kept.
            if (loading == pkg) savedBuildBar = bytes;
        }

        // Remembers which package the preview character is being saved into.
        internal static void Saving(Player player, ZPackage pkg)
        {
            if (saving == player) savingInto = pkg;
        }

        internal static void WriteBytes(ZPackage pkg, ref byte[] bytes)
        {
            // Only an empty array headed for the profile's package is swapped; non-empty arrays
            // are written as given.
            if (savingInto == pkg && bytes.Length == 0 && savedBuildBar != null) bytes = savedBuildBar;
            // Otherwise the profile would be saved with the preview character's build bar.
        }

        // The preview character's health is capped at the health read from the profile's file.
        internal static void Health(Character character, ref float health)
        {
            // Only the lower value is kept: a saved 80 against a preview reporting 100 saves 80,
            // while a saved 120 leaves 100.
            if (saving == character && savedHealth.HasValue) health = Mathf.Min(savedHealth.Value, health);
        }

        // The name field and the error message are put back the way the game had them.
        private static void End(FejdStartup fs)
        {
            // Clearing `editing` first makes Done, Cancel and New treat the menu as a plain new
            // character menu again.
            editing = null;
            savedHealth = null;
            savedBuildBar = null;
            // Only restored if ShowError changed it during this edit.
            if (errorText && errorTextBefore != null)
            {
                Dictionary<TMPro.TMP_Text, string> keys = Localization.instance != null ? TextKeys(Localization.instance) : null;
                if (keys != null)
                {
                    // Puts back the original key, or removes the entry ShowError added.
                    if (errorKeyBefore != null) keys[errorText] = errorKeyBefore; else keys.Remove(errorText);
                }
                // Localized again so the text follows the current language.
                errorText.text = errorKeyBefore != null ? Localization.instance.Localize(errorKeyBefore) : errorTextBefore;
                fs.m_newCharacterError.SetActive(false);
            }
            errorText = null;
            errorTextBefore = null;
            errorKeyBefore = null;
            // The field is emptied and given back the limit, content type, validation and
            // validator captured in Edit.
            GuiInputField field = fs.m_csNewCharacterName;
            field.text = "";
            field.characterLimit = limit;
            field.contentType = contentType;
            field.characterValidation = validation;
            field.inputValidator = validator;
        }

        // Escape cancels the new character menu.
        internal static void Escape(FejdStartup fs)
        {
            // Checked every frame; OnNewCharacterCancel is itself patched, so Cancel ends any edit
            // before the game closes the menu.
            if (fs.m_newCharacterPanel.activeInHierarchy && ZInput.GetKeyDown(KeyCode.Escape, false)) fs.OnNewCharacterCancel();
        }

        /// <summary>
        /// Accessors to the game's private members; FieldRef results are references, so assigning
        /// to them writes the field.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> Profiles = AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");
        private static readonly AccessTools.FieldRef<FejdStartup, int> ProfileIndex = AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");
        private static readonly AccessTools.FieldRef<FejdStartup, GameObject> PlayerInstance = AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");
        private static readonly Action<FejdStartup, PlayerProfile> SetupCharacterPreview = AccessTools.MethodDelegate<Action<FejdStartup, PlayerProfile>>(AccessTools.Method(typeof(FejdStartup), "SetupCharacterPreview"));
        private static readonly Action<FejdStartup, string> SetSelectedProfile = AccessTools.MethodDelegate<Action<FejdStartup, string>>(AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile"));
        private static readonly AccessTools.FieldRef<Localization, Dictionary<TMPro.TMP_Text, string>> TextKeys = AccessTools.FieldRefAccess<Localization, Dictionary<TMPro.TMP_Text, string>>("textMeshStrings");
        /// <summary>
        /// Plugin IDs checked by Enabled.
        /// </summary>
        private static readonly string[] OtherEditors = { "modder1.valheim.pseudonym", "modder2.CharacterEdit", "modder3.CharacterEdit" };

        // Allows letters and digits, and single spaces between words, up to NameLimit characters.
        private sealed class NameValidator : TMPro.TMP_InputValidator
        {
            public override char Validate(ref string text, ref int pos, char ch)
            {
                // A name already at NameLimit characters accepts nothing more.
                if (text.Length >= NameLimit) return '\0';
                // A space is refused at the start, after another space or before one; for "Ann"
                // with the caret at 3 a space is accepted, then a second space after it is
                // refused.
                if (!char.IsLetterOrDigit(ch) && (ch != ' ' || pos <= 0 || text[pos - 1] == ' ' || pos < text.Length && text[pos] == ' ')) return '\0';
                // The validator inserts the character itself and moves the caret, as a custom
                // validator is expected to.
                text = text.Insert(pos, ch.ToString());
                pos++;
                return ch;
            }
        }
    }

    // Opening the new character screen ends any edit in progress and sets the screen's title.

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterNew))]
    internal static class CharacterNewTitlePatch
    {
        /// <summary>
        /// Ends any edit before the game's handler prepares the menu.
        /// </summary>
        private static void Prefix(FejdStartup __instance)
        {
            CharacterEdit.New(__instance);
        }
        /// <summary>
        /// After the game's handler, so the title the game shows is replaced.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            CharacterEdit.SetTitle(__instance);
        }
    }

    /// <summary>
    /// After the list is rebuilt, so the button follows the current Remove button state.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "UpdateCharacterList")]
    internal static class CharacterEditButtonPatch
    {
        private static void Postfix(FejdStartup __instance)
        {
            CharacterEdit.ShowButton(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterDone))]
    internal static class CharacterEditDonePatch
    {
        /// <summary>
        /// The result decides whether the game's own Done handler runs.
        /// </summary>
        private static bool Prefix(FejdStartup __instance)
        {
            return CharacterEdit.Done(__instance);
        }
    }

    // Escape closes the new character menu.
    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class CharacterEditEscapePatch
    {
        private static void Postfix(FejdStartup __instance)
        {
            CharacterEdit.Escape(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterCancel))]
    internal static class CharacterEditCancelPatch
    {
        private static void Prefix(FejdStartup __instance)
        {
            CharacterEdit.Cancel(__instance);
        }
    }

    // Loading and saving the preview character - its saved health and build bar are read from and written to the
    // packages the game uses.
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class CharacterEditLoadPatch
    {
        /// <summary>
        /// Gives Loading the package before Player.Load reads from it.
        /// </summary>
        private static void Prefix(ZPackage pkg)
        {
            CharacterEdit.Loading(pkg);
        }
        private static void Finalizer()
        {
            CharacterEdit.Loaded();
        }
    }

    /// <summary>
    /// The parameterless ReadByteArray overload.
    /// </summary>
    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.ReadByteArray), new Type[0])]
    internal static class CharacterEditReadBytesPatch
    {
        private static void Postfix(ZPackage __instance, byte[] __result)
        {
            CharacterEdit.ReadBytes(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class CharacterEditSavePatch
    {
        private static void Prefix(Player __instance, ZPackage pkg)
        {
            CharacterEdit.Saving(__instance, pkg);
        }
    }

    /// <summary>
    /// The byte array overload of Write; the ref parameter lets WriteBytes replace the array being
    /// written.
    /// </summary>
    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new Type[] { typeof(byte[]) })]
    internal static class CharacterEditWriteBytesPatch
    {
        private static void Prefix(ZPackage __instance, ref byte[] array)
        {
            CharacterEdit.WriteBytes(__instance, ref array);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHealth))]
    internal static class CharacterEditHealthPatch
    {
        /// <summary>
        /// Adjusts the value GetHealth returns, so the save sees the capped health.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            CharacterEdit.Health(__instance, ref __result);
        }
    }
}
