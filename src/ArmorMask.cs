using System.Collections.Generic;
using UnityEngine;

namespace BodyReplacer;

// Clones of the hood material with their texture replaced, cached so the
// shared hood material itself is never edited.
internal static class ArmorMask
{
	// Side length of the HD Fenris armor texture; only used to recognise it.
	private const int HdFenrisSize = 4096;

	private static readonly Dictionary<int, Material> shadows = new();
	private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
	private static Texture2D black;
	private static readonly Dictionary<int, Material> eyes = new();
	private static Texture2D white;

	// Slot 0 keeps the hood, slot 1 the face shadow, slot 2 the eyes; any
	// further slots reuse the shadow.
	internal static Material[] Materials(Material hood, int count)
	{
		// count must be at least 1, since slot 0 is always written; a count of 0 throws.
		var materials = new Material[count];
		materials[0] = hood;
		if (count > 1) materials[1] = For(hood);
		if (count > 2) materials[2] = Eyes(hood);
		// These slots hold the very same instance as slot 1, so a change to one shows on all of
		// them.
		for (int i = 3; i < count; i++) materials[i] = materials[1];
		return materials;
	}

	// Cached by the hood's main texture.
	internal static Material For(Material hood)
	{
		Texture tex = hood.HasProperty(MainTexId) ? hood.GetTexture(MainTexId) : null;
		// A hood with no main texture gets key 0, so every such hood shares one shadow material.
		var key = tex ? tex.GetInstanceID() : 0;

		// A destroyed clone tests false here and is built again rather than returned.
		if (shadows.TryGetValue(key, out var cached) && cached)
			return cached;

		if (tex && tex.name == "FenringArmor_d"
			&& tex.width == HdFenrisSize && tex.height == HdFenrisSize)
		{
			BodyReplacerMod.Log.LogDebug(
				"Armor face mask: HD Fenris texture found on the hood; " +
				"the face stays a shadow (no skull).");
		}

		// The clone is stored before it is set up, and the calls below edit that stored instance.
		shadows[key] = cached = Plain(hood, "zalrotro_armor_mask");

		if (cached.HasProperty("_Metallic")) cached.SetFloat("_Metallic", 0.9f);

		// Near-black, not transparent.
		if (!black) black = Solid("zalrotro_armor_mask_black",
			new Color32(6, 6, 7, 255));
		// One black texture is shared by every shadow material and made only once.
		cached.SetTexture("_MainTex", black);

		return cached;
	}

	// Cached by the hood's shader: a white base with a light blue emission.
	internal static Material Eyes(Material hood)
	{
		// Keyed by shader rather than texture, since the eyes never show the hood's texture.
		int key = hood.shader ? hood.shader.GetInstanceID() : 0;
		if (eyes.TryGetValue(key, out var cached) && cached) return cached;

		eyes[key] = cached = Plain(hood, "zalrotro_armor_mask_eyes");

		if (!white) white = Solid("zalrotro_armor_mask_white",
			new Color32(255, 255, 255, 255));
		cached.SetTexture("_MainTex", white);

		// A black base leaves the emission as the only visible colour.
		if (cached.HasProperty("_Color"))
			cached.SetColor("_Color", Color.black);
		if (cached.HasProperty("_EmissionColor"))
		{
			cached.EnableKeyword("_EMISSION");
			cached.SetColor("_EmissionColor", new Color(0.466666687870026f, 0.850980401039124f, 1f));
			cached.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
		}

		return cached;
	}

	// A copy of the hood without its metallic, emission and normal maps,
	// with the texture transform reset, white tint, no gloss and no
	// specular highlights or reflections.
	private static Material Plain(Material hood, string name)
	{
		// The copy takes the hood's shader and properties, so nothing below changes the shared
		// hood.
		var m = new Material(hood) { name = name };

		foreach (var prop in new[] { "_MetallicGlossMap", "_EmissionMap", "_BumpMap" })
			if (m.HasProperty(prop))
				m.SetTexture(prop, null);

		// The keywords are switched off together with the maps cleared above.
		m.DisableKeyword("_METALLICGLOSSMAP");
		m.DisableKeyword("_EMISSION");
		m.DisableKeyword("_NORMALMAP");

		// The hood's tiling and offset do not carry over to the solid texture.
		m.mainTextureOffset = Vector2.zero;
		m.mainTextureScale = Vector2.one;

		if (m.HasProperty("_Color"))
			m.SetColor("_Color", Color.white);

		if (m.HasProperty("_Glossiness"))
			m.SetFloat("_Glossiness", 0f);

		if (m.HasProperty("_SpecularHighlights"))
		{
			m.SetFloat("_SpecularHighlights", 0f);
			m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
		}
		if (m.HasProperty("_GlossyReflections"))
		{
			m.SetFloat("_GlossyReflections", 0f);
			m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
		}

		return m;
	}

	// A 4x4 texture of one colour, without mipmaps and no longer readable.
	private static Texture2D Solid(string name, Color32 c)
	{
		var t = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false)
		{
			name = name
		};
		var px = new Color32[16];
		for (int i = 0; i < px.Length; i++) px[i] = c;
		t.SetPixels32(px);
		// After this the pixels live only on the GPU and can no longer be read or changed.
		t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return t;
	}
}
