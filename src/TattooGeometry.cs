namespace BodyReplacer {
using CyvaNix.ModSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ColorPanel;

// The geometry a design's UV map was authored against, with the skeleton
// points that anchor designs to it, so a design keeps its proportions on
// other bodies.
internal sealed class TattooGeometry {
	public int VertexCount;
	public bool IsHead;
	public Limb Arm;
	public Limb Leg;
	public float ChestY;
	public float BackY;
	public float NeckY;
	public float WaistY;
	public float EyeY;
	public float EyeX;
	public float HeadZ;
	public V3[] Positions = Array.Empty<V3>();
	public float[] UV = Array.Empty<float>();
	public Part[] Parts = Array.Empty<Part>();
	public int[] Triangles = Array.Empty<int>();
	public readonly Dictionary<string, V3> Points =
		new Dictionary<string, V3>(StringComparer.Ordinal);
	public float FaceUnit = 0.034f;
	private float[] spineY = Array.Empty<float>();
	private float[] spineZ = Array.Empty<float>();

	/// <summary>
	/// The whole stream is inflated into memory first, and the reader then works on that copy. A
	/// missing header or a missing point throws InvalidDataException, and a short body fails as the
	/// reads run out.
	/// </summary>
	internal static TattooGeometry Read(Stream stream, bool head) {
		using var raw = new DeflateStream(stream, CompressionMode.Decompress);
		using var body = new MemoryStream();
		raw.CopyTo(body);
		using var r = new BinaryReader(new MemoryStream(body.ToArray()));
		if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "ETG1")
			throw new InvalidDataException("not tattoo geometry");
		var g = new TattooGeometry { IsHead = head };
		// The fields are read in a fixed order: counts, named points, positions, two UV floats per
		// vertex, one part byte per vertex, then three indices per triangle.
		int vertexCount = r.ReadInt32();
		int triangleCount = r.ReadInt32();
		int points = r.ReadInt32();
		for (int i = 0; i < points; i++) {
			// Each name is prefixed by a single length byte, so a name is at most 255 bytes. A
			// repeated name keeps the last value read.
			string n = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
			g.Points[n] = new V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
		}
		g.VertexCount = vertexCount;
		g.Positions = new V3[vertexCount];
		for (int i = 0; i < vertexCount; i++)
			g.Positions[i] = new V3(r.ReadSingle(), r.ReadSingle(),
				r.ReadSingle());
		g.UV = new float[vertexCount * 2];
		for (int i = 0; i < g.UV.Length; i++) g.UV[i] = r.ReadSingle();
		g.Parts = new Part[vertexCount];
		var parts = r.ReadBytes(vertexCount);
		for (int i = 0; i < vertexCount; i++) g.Parts[i] = (Part)parts[i];
		g.Triangles = new int[triangleCount * 3];
		for (int i = 0; i < g.Triangles.Length; i++) g.Triangles[i] =
			r.ReadInt32();
		// Prepare looks points up by name, so it must run after the point block has been read.
		g.Prepare();
		return g;
	}
	internal enum Part : byte { None, Torso, Neck, UpperArm, LowerArm,
		Thigh, Calf, Head, Jaw }

	// A named skeleton point; each limb runs from its upper joint to its
	// hand or foot, and the face is measured from the eye and nose.
	private V3 Point(string name) {
		if (Points.TryGetValue(name, out V3 p)) return p;
		throw new InvalidDataException("tattoo geometry lacks " + name);
	}

	private void Prepare() {
		if (IsHead) {
			var eye = Point("eye");
			var nose = Point("nose");
			EyeY = eye.Y;
			// Taking the absolute value lets the eye point lie on either side of the face.
			EyeX = Math.Abs(eye.X);
			// The floor of 0.01 keeps the unit positive even when the nose is level with or above
			// the eye.
			FaceUnit = Math.Max(0.01f, eye.Y - nose.Y);
			HeadZ = Point("head").Z;
			return;
		}
		Arm = MakeLimb(Point("upperarm_r"), Point("lowerarm_r"),
			Point("hand_r"), Part.UpperArm, Part.LowerArm);
		Leg = MakeLimb(Point("thigh_r"), Point("calf_r"),
			Point("foot_r"), Part.Thigh, Part.Calf);
		// The spine's depth at each joint's height.
		string[] chain = ["pelvis", "spine_01", "spine_02", "spine_03",
			"spine_04", "spine_05", "neck_01"];
		spineY = new float[chain.Length];
		spineZ = new float[chain.Length];
		for (int i = 0; i < chain.Length; i++) {
			var j = Point(chain[i]);
			spineY[i] = j.Y;
			spineZ[i] = j.Z;
		}
		float spine4 = Point("spine_04").Y;
		float spine5 = Point("spine_05").Y;
		ChestY = spine5;
		// This is midway between the two joints. For example, spine_04 at 1.30 and spine_05 at
		// 1.40 give 1.35.
		BackY = (spine4 + spine5) * 0.5f;
		NeckY = Point("neck_01").Y;
		WaistY = Point("spine_01").Y;
	}

	// Depth of the skeleton along the spine at that height.
	internal float SpineZ(float y) {
		// This needs body geometry, because Prepare fills the spine arrays only when IsHead is
		// false. Heights below pelvis or above neck_01 take the end depth. For example, joints at
		// y 1.0 (z 0.02) and 1.2 (z 0.06) give 0.04 at y 1.1.
		if (y <= spineY[0]) return spineZ[0];
		for (int i = 1; i < spineY.Length; i++)
			if (y <= spineY[i])
				return spineZ[i - 1] + (spineZ[i] - spineZ[i - 1])
					* (y - spineY[i - 1])
					/ Math.Max(1e-5f, spineY[i] - spineY[i - 1]);
		return spineZ[spineZ.Length - 1];
	}

	private Limb MakeLimb(V3 root, V3 mid, V3 end, Part upper, Part lower) {
		var limb = new Limb { Root = root, Mid = mid, End = end,
			Upper = (mid - root).Length, Lower = (end - mid).Length };
		// Measure the actual mesh: for each band along the limb, the mean
		// distance from that band's axis point out to its skin, giving the
		// band's circumference.
		int bins = (int)(limb.Length / Limb.Bin) + 1;
		var sum = new double[bins];
		var count = new int[bins];
		for (int i = 0; i < VertexCount; i++) {
			if (Parts[i] != upper && Parts[i] != lower) continue;
			// Left-side vertices are folded onto +X, so both sides are measured against the
			// right-hand bones.
			var p = Positions[i].Mirrored;
			limb.Locate(p, out float t, out _);
			float d = Distance(limb, p, t);
			// With a 0.6 m limb there are 121 bands. The clamp catches t landing exactly at the
			// far end of the limb.
			int b = Math.Min(bins - 1, (int)(t / Limb.Bin));
			sum[b] += d;
			count[b]++;
		}
		limb.Around = new float[bins];
		float last = 0;
		for (int b = 0; b < bins; b++) {
			// 2π times the mean radius. A band with no vertices repeats the last measured value.
			if (count[b] > 0)
				last = (float)(2 * Math.PI * sum[b] / count[b]);
			limb.Around[b] = last;
		}
		// This is -1 when no vertex has either part. The loop below then does nothing, and every
		// band stays 0.
		int first = Array.FindIndex(count, c => c > 0);
		// Bands before the first measured one take its value.
		for (int b = 0; b < first; b++) limb.Around[b] = limb.Around[first];
		return limb;
	}

	/// <summary>
	/// The axis point lies t along the bones, switching from the upper bone to the lower one at
	/// Upper.
	/// </summary>
	private static float Distance(Limb limb, V3 p, float t) {
		var near = t <= limb.Upper
			? limb.Root + (limb.Mid - limb.Root)
				* (t / Math.Max(1e-5f, limb.Upper))
			: limb.Mid + (limb.End - limb.Mid)
				* ((t - limb.Upper) / Math.Max(1e-5f, limb.Lower));
		return (p - near).Length;
	}

	internal sealed class Limb {
		public V3 Root, Mid, End;
		// Each bone's own length.
		public float Upper, Lower;
		public float[] Around = Array.Empty<float>();
		public const float Bin = 0.005f;
		public float Length => Upper + Lower;
		// The limb's circumference t metres from its root, from the mesh's
		// own shape.
		public float Circumference(float t) {
			// 0.25 is used only for a limb whose Around was never filled by MakeLimb.
			if (Around.Length == 0) return 0.25f;
			// Linear between bands, clamped at both ends. For example, t = 0.0125 gives u = 2.5,
			// halfway between Around[2] and Around[3].
			float u = Math.Max(0, t / Bin);
			int a = Math.Min((int)u, Around.Length - 1);
			int b = Math.Min(a + 1, Around.Length - 1);
			float f = Math.Min(1, u - a);
			return Around[a] + (Around[b] - Around[a]) * f;
		}
		// How far along the limb p lies, and its turn about the bone as a
		// fraction of a full circle.
		public void Locate(V3 p, out float t, out float turn) {
			var u = Mid - Root;
			var l = End - Mid;
			// Projection onto each bone, clamped to the segment. The nearer segment decides t and
			// the radial.
			float a = Math.Max(0, Math.Min(1,
				V3.Dot(p - Root, u) / V3.Dot(u, u)));
			float c = Math.Max(0, Math.Min(1,
				V3.Dot(p - Mid, l) / V3.Dot(l, l)));
			var atU = Root + u * a;
			var atL = Mid + l * c;
			V3 bone;
			V3 radial;
			if ((p - atU).LengthSquared <= (p - atL).LengthSquared) {
				t = a * Upper;
				bone = u.Normalized;
				radial = p - atU;
			} else {
				t = Upper + c * Lower;
				bone = l.Normalized;
				radial = p - atL;
			}
			// An up axis across the bone, and a side axis that points
			// towards +X.
			var up = (new V3(0, 0, 1) - bone * bone.Z).Normalized;
			var side = V3.Cross(up, bone);
			// Flipping the side axis keeps the turn's sign convention the same whichever way the
			// cross product points.
			if (side.X < 0) side = side * -1;
			// The result lies in -0.5..0.5, with 0 facing up.
			turn = (float)(Math.Atan2(V3.Dot(radial, side),
				V3.Dot(radial, up)) / (2 * Math.PI));
		}
	}
}

// Dropdowns for each tattoo area's design and ink, shown beneath a panel of
// the player customizer.
internal sealed class TattooPanel : MonoBehaviour {
	private const float Pad = 10f;
	private const float TitleHeight = 40f;
	private const float RowHeight = 34f;
	private const float RowGap = 2f;
	private const float Gap = 8f;
	[NonSerialized]
	private readonly List<Row> rows = new List<Row>();
	[NonSerialized]
	private GameObject panel;
	[NonSerialized]
	private RectTransform above;
	[NonSerialized]
	private Player player;
	[NonSerialized]
	private string before;
	[NonSerialized]
	private bool captured;
	[NonSerialized]
	private string shown;
	private static readonly Vector3[] Corners = new Vector3[4];
	private sealed class Row {
		public TattooArea Area;
		public TMP_Dropdown Design;
		public TMP_Dropdown Ink;
	}

	/// <summary>
	/// The panel is rebuilt for a new player, or when it was destroyed. Clearing captured makes
	/// Cancel restore the new player's data.
	/// </summary>
	internal void Tick(PlayerCustomizaton p, Player who,
			RectTransform under) {
		if (under == null || who == null) { Hide(); return; }
		if (who != player || panel == null) {
			if (panel != null) Destroy(panel);
			player = who;
			captured = false;
			Build(p);
		}
		above = under;
		// What was stored when the panel opened, for Cancel.
		if (!captured) { before = Stored(); captured = true; }
	}

	private string Stored() {
		return player != null && player.m_customData.TryGetValue(
			TattooChoice.Key, out string s) ? s : null;
	}

	private void Build(PlayerCustomizaton p) {
		rows.Clear();
		// This differs from null and from ordinary stored text, so the next Refill repaints.
		shown = "\u0000";
		var canvas = p.GetComponentInParent<Canvas>();
		// Without a canvas, panel stays null and the next Tick tries again.
		if (canvas == null) return;
		var root = (RectTransform)canvas.rootCanvas.transform;
		panel = Widgets.Box(root, "Zalrotro Tattoos", Theme.Panel,
			Theme.PanelOutline, 2).gameObject;
		var rt = (RectTransform)panel.transform;
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		// The pivot is top-centre, so Follow positions the top edge.
		rt.pivot = new Vector2(0.5f, 1f);
		TitleBar(rt, Translations.Text("Tattoos"), Pad);
		float y = Pad + TitleHeight + Gap;
		string none = Translations.Text("None");
		// One ink list, shared by every area's dropdown.
		var inkOptions = TattooDesigns.Inks
			.Select(i => new TMP_Dropdown.OptionData(
				Translations.Text(i.Name))).ToList();
		for (int a = 0; a < TattooDesigns.AreaCount; a++) {
			var area = (TattooArea)a;
			string label = TattooDesigns.AreaNames[a];
			var row = Widgets.Box(rt, label, a % 2 == 0 ? Theme.RowEven
				: Theme.RowOdd);
			PlaceRow(row.gameObject, y, RowHeight, Pad);
			var caption = Widgets.Label(row.transform,
				Translations.Text(label), 18, Theme.Text);
			Widgets.Place(caption.gameObject, new Vector2(0, 0),
				new Vector2(0.24f, 1), new Vector2(12, 2),
				new Vector2(-6, -2));
			var dropdown = Widgets.Dropdown(row.transform);
			dropdown.name = "Zalrotro Tattoo " + label;
			Widgets.Place(dropdown.gameObject, new Vector2(0.24f, 0),
				new Vector2(0.66f, 1), new Vector2(0, 4), new Vector2(-4, -4));
			var options = new List<TMP_Dropdown.OptionData> {
				new TMP_Dropdown.OptionData(none)
			};
			options.AddRange(TattooDesigns.Names[a]
				.Select(n => new TMP_Dropdown.OptionData(
					Translations.Text(n))));
			dropdown.options = options;
			var ink = Widgets.Dropdown(row.transform);
			ink.name = "Zalrotro Tattoo Ink " + label;
			Widgets.Place(ink.gameObject, new Vector2(0.66f, 0), Vector2.one,
				new Vector2(0, 4), new Vector2(-6, -4));
			// Each dropdown gets its own copy of the shared list.
			ink.options = new List<TMP_Dropdown.OptionData>(inkOptions);
			// -1 marks the half left unchanged; Choose ignores negative values.
			dropdown.onValueChanged.AddListener(index =>
				Choose(area, index, -1));
			ink.onValueChanged.AddListener(index =>
				Choose(area, -1, index));
			rows.Add(new Row { Area = area, Design = dropdown,
				Ink = ink });
			y += RowHeight + RowGap;
		}
		// Height is the bottom of the last row plus padding. With 5 areas: 58 + 5 × 36 − 2 + 10 =
		// 246.
		rt.sizeDelta = new Vector2(rt.sizeDelta.x,
			y - RowGap + Pad);
		Refill();
	}

	private void LateUpdate() {
		if (panel == null) return;
		bool show = above != null && above.gameObject.activeInHierarchy
			&& player != null;
		if (panel.activeSelf != show) panel.SetActive(show);
		if (!show) return;
		Follow();
		// Runs every frame, so choices written elsewhere show up; unchanged text returns after one
		// comparison.
		Refill();
	}

	// Beneath the panel this stands beside and as wide as it, kept inside
	// the parent's rect.
	private void Follow() {
		var rt = (RectTransform)panel.transform;
		var parent = (RectTransform)rt.parent;
		// Corners[0] is bottom-left and Corners[2] is top-right. The array is a shared static
		// buffer.
		above.GetWorldCorners(Corners);
		var bl = (Vector2)parent.InverseTransformPoint(Corners[0]);
		var tr = (Vector2)parent.InverseTransformPoint(Corners[2]);
		var b = parent.rect;
		// 24 below the anchor panel, but never lower than keeps the whole box above the parent's
		// bottom pad.
		float top = Mathf.Max(bl.y - 24f, b.yMin + Pad + rt.sizeDelta.y);
		rt.sizeDelta = new Vector2(tr.x - bl.x, rt.sizeDelta.y);
		// The anchors are centred, so positions are measured from the parent's centre.
		rt.anchoredPosition = new Vector2((bl.x + tr.x) / 2 - b.center.x,
			top - b.center.y);
	}

	// Shows the stored choice whenever it changes.
	private void Refill() {
		string stored = Stored();
		if (stored == shown) return;
		shown = stored;
		var choice = TattooChoice.Parse(stored);
		foreach (var row in rows) {
			int design = choice.Designs[(int)row.Area];
			// Setting values without notify keeps filling from firing Choose and writing back.
			// Index 0 is "None".
			row.Design.SetValueWithoutNotify(design);
			row.Design.RefreshShownValue();
			row.Ink.SetValueWithoutNotify(choice.Inks[(int)row.Area]);
			row.Ink.RefreshShownValue();
			// An ink needs a design beneath it.
			row.Ink.interactable = design > 0;
		}
	}

	// Stores the changed choice on the player.
	private void Choose(TattooArea area, int design, int ink) {
		if (player == null) return;
		// Re-reads the stored text so only the one changed field differs.
		var choice = TattooChoice.Parse(Stored());
		if (design >= 0) choice.Designs[(int)area] = design;
		if (ink >= 0) choice.Inks[(int)area] = ink;
		Appearance.SetExtra(player, TattooChoice.Key, choice.Encode());
		Refill();
	}

	// Restores what was stored when the panel opened if cancelled.
	internal void Finish(bool cancel) {
		// before may be null when nothing was stored at open.
		if (cancel && captured && player != null)
			Appearance.SetExtra(player, TattooChoice.Key, before);
		// The next Tick captures again, and the next Refill repaints.
		captured = false;
		shown = "\u0000";
	}

	private void Hide() {
		if (panel != null && panel.activeSelf) panel.SetActive(false);
	}

	private void OnDisable() { Hide(); }
	/// <summary>
	/// The panel hangs under the root canvas rather than this object, so it must be destroyed
	/// explicitly.
	/// </summary>
	private void OnDestroy() {
		if (panel != null) Destroy(panel);
	}
}
}
