/*
 * Refits the armour a character's equipment visual spawns onto a replacement body: Handle swaps
 * each item renderer's mesh for an authored or auto-fitted refit, hides what it cannot refit, and
 * records every change in a Piece so RestorePieces can undo it. Sync is the entry point. It calls
 * Apply only when the state recorded at the last Apply (instance lists, chest and leg hashes,
 * visual, helmet setting, bear top, body overlay textures, Generation) differs. Apply also builds
 * body-bound extras: a paint shell, shoes, a top and a bear paw decal. SyncMorphs then copies the
 * body's four blendshape weights onto all of them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace BodyReplacer {
public sealed class ZalrotroArmor : MonoBehaviour {
    /// <summary>
    /// Field references into the game's VisEquipment. These per-slot lists of spawned item objects
    /// are compared by reference in Changed and walked by Handle.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestItems = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegItems = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ShoulderItems = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> UtilityItems = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_utilityItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> TrinketItems = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_trinketItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    /// <summary>
    /// Per-slot item hashes. ItemName resolves them through ObjectDB, and Changed folds chest and
    /// legs into seenHashes. Apply, RebuildCapes and Restore write 0 into some of them.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LegHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> UtilityHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> TrinketHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentTrinketItemHash");
    /// <summary>
    /// Property ids of the chest and leg overlay textures on the body material, read by
    /// OverlayChanged.
    /// </summary>
    private static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");
    private static readonly int LegsTexId = Shader.PropertyToID("_LegsTex");

    // The refit of this chest takes no breast_smaller weight.
    private const string VileboneChest = "ArmorBerserkerUndeadChest";

    /// <summary>
    /// One renderer that Apply touched, holding whatever RestorePieces needs to put it back: the
    /// original mesh, bones, root, offscreen flag and materials.
    /// </summary>
    internal sealed class Piece {
        public Renderer renderer;
        public MeshFilter filter;
        public Mesh mesh;
        public Transform[] bones;
        public Transform root;
        public bool offscreen;
        /// <summary>
        /// swapped means the mesh was replaced; hidden means the renderer was on and this class
        /// turned it off; cloth means it was left as it is.
        /// </summary>
        public bool swapped;
        public bool hidden;
        public bool cloth;
        public Material[] materials;
        public Material mask;
        public string key = "";
        /// <summary>
        /// Blendshape indices in the refit, in Morphs order, with -1 for a missing shape;
        /// SyncMorphs skips the negatives.
        /// </summary>
        public int[] morph = Array.Empty<int>();
    }

    private readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// References seen at the last Apply: slots 0 to 4 hold the chest, legs, shoulder, utility and
    /// trinket lists, slot 5 the helmet object, slot 6 the visual.
    /// </summary>
    private readonly object[] seen = new object[7];
    /// <summary>
    /// Keys of the form slot|hash|toggles. HashSet.Add returns false on a repeat, so one
    /// combination clears a hash at most once until Restore empties the set.
    /// </summary>
    private readonly HashSet<string> reattached = new HashSet<string>(StringComparer.Ordinal);
    private string target = "female";
    /// <summary>
    /// Static, so each unrefittable piece key is logged once across all components.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
    private int[] topMorph = Array.Empty<int>();
    private int[] bearPawMorph = Array.Empty<int>();
    /// <summary>
    /// Retextured top materials, keyed by source material and texture and shared by every
    /// component. ShowTop rebuilds an entry whose material has been destroyed.
    /// </summary>
    private static readonly Dictionary<(Material, Texture2D), Material> TopMaterials = new Dictionary<(Material, Texture2D), Material>();
    /// <summary>
    /// The order is fixed: 0 breast_bigger, 1 breast_smaller, 2 butt_bigger, 3 muscle. morphWeights
    /// and every morph index array use it, RebuildCapes reads 0, 2 and 3, and the Vilebone chest
    /// clears 1.
    /// </summary>
    private static readonly string[] Morphs = new string[] { "breast_bigger", "breast_smaller", "butt_bigger", "muscle" };
    /// <summary>
    /// -1 stands for not yet read. Apply resets the weights to it, so the next SyncMorphs pushes
    /// every weight onto the new pieces.
    /// </summary>
    private readonly float[] morphWeights = new float[] { -1f, -1f, -1f, -1f };
    private int[] bodyMorph = Array.Empty<int>();
    private int[] paintMorph = Array.Empty<int>();
    /// <summary>
    /// Time of the last weight change while a cape check is pending, or -1 when none is.
    /// </summary>
    private float breastSince = -1f;
    /// <summary>
    /// Time at which Sync runs the cloth fit, or -1 when no fit is scheduled.
    /// </summary>
    private float clothFitAt = -1f;

    /// <summary>Bumped to make every armour apply again.</summary>
    internal static int Generation;
    /// <summary>
    /// Generation as it stood at the last Apply.
    /// </summary>
    private int seenGeneration;
    /// <summary>
    /// Chest hash XOR legs hash times 31. With chest 5 and legs 2 this is 5 ^ 62 = 59.
    /// </summary>
    private int seenHashes;
    /// <summary>
    /// The replacement body renderer whose bones and blendshapes every swapped piece and extra
    /// borrows. Apply drops it when the visual changes.
    /// </summary>
    private SkinnedMeshRenderer body;
    private SkinnedMeshRenderer paint;
    private SkinnedMeshRenderer shoes;
    private SkinnedMeshRenderer top;
    private SkinnedMeshRenderer bearPaw;
    /// <summary>
    /// Paint layer materials, created once by Layer and then reused. OnDestroy destroys them.
    /// </summary>
    private Material chestLayer;
    private Material legsLayer;
    private Material shoeLayer;

    /// <summary>
    /// Lists one line per piece, then the state of the paint, shoes and top. Cloth wins over refit,
    /// and a piece that is neither is reported as hidden.
    /// </summary>
    public string[] Report() {
        List<string> lines = new List<string>();
        foreach (Piece p in pieces) {
            lines.Add((p.cloth ? "cloth  " : p.swapped ? "refit  " : "hidden ") + p.key + (p.renderer ? "" : " (destroyed)")
                + (p.mask ? " mask " + (p.mask.mainTexture ? p.mask.mainTexture.name : "none") : ""));
        }
        // Lists each paint material's main texture in slot order, leg layer first.
        lines.Add("paint " + (paint && paint.enabled ? string.Join(",", Array.ConvertAll(paint.sharedMaterials, (Material m) => m ? m.GetTexture("_MainTex")?.name : "null")) : "off"));
        lines.Add("shoes " + (shoes && shoes.enabled ? shoes.sharedMaterial.GetTexture("_MainTex")?.name : "off"));
        lines.Add("top " + (top && top.enabled ? top.sharedMesh.name + " " + top.sharedMaterial?.name : "off"));
        return lines.ToArray();
    }

    /// <summary>
    /// Every component sees seenGeneration differ on its next Sync, so each one applies again.
    /// </summary>
    internal static void Invalidate() { Generation++; }

    /// <summary>
    /// The order matters. Apply resets morphWeights, so the SyncMorphs that follows pushes weights
    /// onto the fresh pieces and reschedules the cloth fit and the cape check.
    /// </summary>
    internal void Sync(VisEquipment ve, ZalrotroVisual visual) {
        ArmorAutoFit.Update();
        // A hidden or missing visual restores only once, while applied is still set.
        if (!visual.Active || !visual.Visual) {
            if (applied) { Restore(ve, visual); }
            return;
        }
        // The helmet visibility toggle has to reach an armour that is already on: those pieces
        // are ordinary instances, so the master switch alone cannot hide them afterwards.
        bool helmetsHidden = ZalrotroSettings.HelmetsHidden;
        // A new body overlay texture changes nothing the item renderers report on,
        // so it is checked on its own.
        bool overlayChanged = OverlayChanged(ve);
        // overlayChanged is computed beforehand so its recorded textures update on every call.
        // Changed, the most costly test, runs only when the cheaper tests are all false.
        bool changed = !applied || helmetsHidden != seenHelmetsHidden || ZalrotroVisual.BearTopShown(ve) != seenBearTop || overlayChanged || Changed(ve, visual);
        if (changed) {
            Apply(ve, visual, helmetsHidden);
        }
        SyncMorphs();
        // The cloth's "later" attempts: its bones settle within a frame,
        // which is later than the first apply.
        if (clothFitAt >= 0f && Time.time >= clothFitAt) {
            // Cleared first so each schedule yields one fit.
            clothFitAt = -1f;
            ArmorCloth.FitToArmor(visual.Visual, ArmorDrawn());
        }
        // Runs after SyncMorphs because it reads the weights and the breastSince value just
        // updated.
        RebuildCapes(ve);
        FollowMasks();
    }

    /// <summary>
    /// Rebuilds a masked piece's materials when the mask for its base material changes.
    /// </summary>
    private void FollowMasks() {
        // Only pieces that Handle gave masked materials carry a mask. When ArmorMask.For now gives
        // a different one for the base material, the whole array is rebuilt, while p.materials
        // still holds the original for RestorePieces.
        foreach (Piece p in pieces) {
            if (p.mask == null) {
                continue;
            }
            SkinnedMeshRenderer renderer = p.renderer as SkinnedMeshRenderer;
            // The null test catches a renderer that is not skinned, and the bool test catches a
            // destroyed one.
            if (renderer == null || !renderer || !renderer.sharedMaterial) {
                continue;
            }
            Material mask = ArmorMask.For(renderer.sharedMaterial);
            if (mask != p.mask) {
                p.mask = mask;
                renderer.sharedMaterials = ArmorMask.Materials(renderer.sharedMaterial, renderer.sharedMesh.subMeshCount);
            }
        }
    }

    /// <summary>
    /// The refit armour renderers that are shown, and the top, for the cloth to fit against.
    /// </summary>
    private List<Renderer> ArmorDrawn() {
        List<Renderer> renderers = new List<Renderer>();
        foreach (Piece p in pieces) {
            // Hidden pieces are disabled and so drop out, and cloth pieces are what is being
            // fitted.
            if (p.swapped && !p.cloth && p.renderer && p.renderer.enabled) {
                renderers.Add(p.renderer);
            }
        }

        if (top && top.enabled) {
            renderers.Add(top);
        }

        return renderers;
    }

    // A breast slider drag steps the value on many frames; a filing per step rebakes the
    // same cape again and again. A slider is still quiet half a second later, so the cape
    // is filed once then.
    private void RebuildCapes(VisEquipment ve) {
        // True when a morph has moved more than two points from the amount the cape was baked at.
        bool Off(float baked, float now) {
            // baked 40 and now 43.5 differ by 3.5, so the result is true. A baked value below 0
            // counts as never baked. now is clamped, so 120 counts as 100.
            return baked >= 0f && Mathf.Abs(baked - Mathf.Clamp(now, 0f, 100f)) > 2f;
        }

        // Each weight change moves breastSince forward. Changes at 10.0 and 10.3 put the check at
        // 10.8 or later.
        if (breastSince < 0f || Time.time - breastSince < 0.5f) {
            return;
        }
        // Cleared before the loop, so one pass runs per quiet period even when no cape moved.
        breastSince = -1f;
        foreach (Piece p in pieces) {
            if (!p.cloth || !p.renderer) {
                continue;
            }
            BakedClothMesh baked;
            if (!p.renderer.TryGetComponent(out baked)) {
                continue;
            }
            bool moved = Off(baked.Breast, morphWeights[0]) || Off(baked.Butt, morphWeights[2])
                || Off(baked.Muscle, morphWeights[3]);
            if (!moved) {
                continue;
            }
            // Shoulder, chest and legs are tried in that order. The first slot owning the cape has
            // its hash cleared and the method returns, so at most one slot is re-equipped per
            // pass.
            Transform owner = p.renderer.transform;
            // Clearing the slot's hash makes the game equip the item again.
            if (Holds(ShoulderItems.Invoke(ve), owner)) {
                ShoulderHash.Invoke(ve) = 0;
                return;
            }
            if (Holds(ChestItems.Invoke(ve), owner)) {
                ChestHash.Invoke(ve) = 0;
                return;
            }
            if (Holds(LegItems.Invoke(ve), owner)) {
                LegHash.Invoke(ve) = 0;
                return;
            }
            // A moved cape found under none of the three slots ends the search with no hash
            // cleared.
            break;
        }
    }

    /// <summary>
    /// True when the transform is one of the items or lies below one. Unity's IsChildOf also counts
    /// the transform itself. A null list gives false.
    /// </summary>
    internal static bool Holds(List<GameObject> items, Transform transform) {
        if (items != null) {
            foreach (GameObject g in items) {
                if (g && transform.IsChildOf(g.transform)) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether any of the instances carries cloth added at runtime.
    /// </summary>
    private static bool Carries(List<GameObject> instances) {
        if (instances != null) {
            foreach (GameObject go in instances) {
                // The true argument includes inactive children in the search.
                if (go && (go.GetComponentInChildren<RuntimeArmorCloth>(true) || go.GetComponentInChildren<ArmorClothPiece>(true))) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A list replaced by a new instance counts as a change, while items added to the same list
    /// object do not. Utility, trinket, helmet and shoulder hashes are not compared; those slots
    /// rely on their instance references.
    /// </summary>
    private bool Changed(VisEquipment ve, ZalrotroVisual visual) {
        return !ReferenceEquals(seen[0], ChestItems.Invoke(ve))
            || !ReferenceEquals(seen[1], LegItems.Invoke(ve))
            || !ReferenceEquals(seen[2], ShoulderItems.Invoke(ve))
            || !ReferenceEquals(seen[3], UtilityItems.Invoke(ve))
            || !ReferenceEquals(seen[4], TrinketItems.Invoke(ve))
            || !ReferenceEquals(seen[5], HelmetItem.Invoke(ve))
            || !ReferenceEquals(seen[6], visual.Visual)
            || seenHashes != (ChestHash.Invoke(ve) ^ (LegHash.Invoke(ve) * 31))
            || seenGeneration != Generation;
    }

    /// <summary>
    /// Set by Apply and cleared by Restore. Unload restores only while it is set.
    /// </summary>
    private bool applied;
    /// <summary>
    /// The helmet setting and bear-top state at the last Apply, compared in Sync.
    /// </summary>
    private bool seenHelmetsHidden;
    private bool seenBearTop;

    /// <summary>
    /// The chest and legs textures the body material carried at the last check. A different
    /// pair can arrive without changing anything the item renderers report.
    /// </summary>
    private Texture seenChestOverlay;
    private Texture seenLegsOverlay;

    /// <summary>
    /// All earlier swaps are undone before the Piece list is rebuilt slot by slot. Then the chest
    /// and leg layers, shoes, top, paint and paw are derived, the covered flags are set on the
    /// visual, and the state Changed compares is recorded last.
    /// </summary>
    private void Apply(VisEquipment ve, ZalrotroVisual visual, bool helmetsHidden) {
        RestorePieces();
        // seen[6] is the previous visual, null on the first Apply. The extras copied the old
        // body's bones, so they are destroyed and built again against the new body.
        if (seen[6] != visual.Visual) {
            body = null;
            if (paint) {
                Destroy(paint.gameObject);
            }

            paint = null;
            if (shoes) {
                Destroy(shoes.gameObject);
            }

            shoes = null;
            if (top) {
                Destroy(top.gameObject);
            }

            top = null;
            if (bearPaw) {
                Destroy(bearPaw.gameObject);
            }

            bearPaw = null;
        }

        // bodyMorph holds GetBlendShapeIndex results, which are -1 for names the mesh lacks.
        if (!body) {
            body = ArmorAssets.BodyOf(visual);
            bodyMorph = body ? Array.ConvertAll(Morphs, (string m) => body.sharedMesh.GetBlendShapeIndex(m)) : Array.Empty<int>();
        }

        target = ArmorAssets.TargetOf(visual);
        Transform model = visual.Visual.transform;
        bool reattach = false;
        // Read once so all keys in this Apply share it. A new toggle count makes new keys and
        // allows another re-equip.
        int toggles = ArmorAutoFit.Toggles;
        bool chestVisible = Handle(ChestItems.Invoke(ve), ItemName(ChestHash.Invoke(ve)), model, ref reattach);
        // With chest hash 1234 and 2 toggles, the key is "chest|1234|2". The first time, the hash
        // becomes 0; a later Apply with the same key leaves it alone. Later steps here then read
        // 0, so the chest gets no layer or top in this pass.
        if (reattach && reattached.Add("chest|" + ChestHash.Invoke(ve) + "|" + toggles)) {
            ChestHash.Invoke(ve) = 0;
        }

        reattach = false;
        bool legsVisible = Handle(LegItems.Invoke(ve), ItemName(LegHash.Invoke(ve)), model, ref reattach);
        if (reattach && reattached.Add("legs|" + LegHash.Invoke(ve) + "|" + toggles)) {
            LegHash.Invoke(ve) = 0;
        }

        reattach = false;
        Handle(ShoulderItems.Invoke(ve), ItemName(ShoulderHash.Invoke(ve)), model, ref reattach);
        if (reattach && reattached.Add("shoulder|" + ShoulderHash.Invoke(ve) + "|" + toggles)) {
            ShoulderHash.Invoke(ve) = 0;
        }

        reattach = false;
        Handle(UtilityItems.Invoke(ve), ItemName(UtilityHash.Invoke(ve)), model, ref reattach);
        Handle(TrinketItems.Invoke(ve), ItemName(TrinketHash.Invoke(ve)), model, ref reattach);
        GameObject helmet = HelmetItem.Invoke(ve);
        if (helmet && !helmetsHidden) {
            // The helmet goes in as a one-item list with its socket, which lets rigid meshes
            // without bind poses be fitted there.
            Handle(new List<GameObject> { helmet }, ItemName(HelmetHash.Invoke(ve)), model, ref reattach, ve.m_helmet);
        } else if (helmet) {
            // Every helmet renderer is turned off. hidden records whether it was on, so
            // RestorePieces turns back on only those that were.
            foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true)) {
                pieces.Add(new Piece { renderer = r, hidden = r.enabled, key = "helmet|" + r.name });
                r.enabled = false;
            }
        }

        Material bodyMat = ve.m_bodyModel ? ve.m_bodyModel.sharedMaterial : null;
        bool chestCovered;
        bool chestRecoloured;
        bool legsCovered;
        bool legsRecoloured;
        (chestCovered, chestRecoloured) = Layer(ref chestLayer, ChestHash.Invoke(ve), "_Chest", target, bodyMat);
        (legsCovered, legsRecoloured) = Layer(ref legsLayer, LegHash.Invoke(ve), "_Legs", target, bodyMat);
        string chestName = RefitName(ItemName(ChestHash.Invoke(ve)));
        // A Berserker chest without the bear top asks for no top mesh, yet still counts as
        // covering the chest below.
        bool chestLayerOff = chestName == "ArmorBerserkerChest" && !ZalrotroVisual.BearTopShown(ve);
        // The && order calls BearLayer only when the layer paints the item's own texture;
        // BearLayer overwrites chestLayer's textures.
        bool bearBand = chestCovered && !chestRecoloured && chestName == "ArmorBerserkerChest"
            && BearLayer(chestLayer, "bear_chest");
        if (legsCovered && !legsRecoloured && RefitName(ItemName(LegHash.Invoke(ve))) == "ArmorBerserkerLegs") {
            BearLayer(legsLayer, "bear_legs");
        }

        // Shoes need a painted leg layer and are looked up under the refit name, so an FW_ or SP_
        // copy uses the base item's shoes.
        ShowShoes(legsCovered ? ArmorAssets.Get(target, "shoes|" + RefitName(ItemName(LegHash.Invoke(ve)))) : null);
        bool topOn = ShowTop(!chestLayerOff ? ArmorAssets.Get(target, "top|" + chestName) : null,
            ChestItems.Invoke(ve), ArmorAssets.GetTexture(target, "toptex|" + chestName));
        // A shown Berserker top replaces both the chest paint band and the paw decal.
        if (topOn && chestName == "ArmorBerserkerChest") {
            chestCovered = false;
            bearBand = false;
        }

        ShowPaint(visual, legsCovered, chestCovered);
        ShowBearPaw(bearBand);
        chestVisible |= topOn;
        // && binds tighter than ||, so this reads as chestLayerOff || (hash != 0 && (topOn ||
        // chestVisible || chestCovered)).
        visual.ChestCovered = chestLayerOff || ChestHash.Invoke(ve) != 0 && (topOn || chestVisible || chestCovered);
        visual.LegsCovered = legsVisible || legsCovered;
        // Recorded after any hash was cleared, so the game setting the hash again makes Changed
        // fire.
        seen[0] = ChestItems.Invoke(ve);
        seen[1] = LegItems.Invoke(ve);
        seen[2] = ShoulderItems.Invoke(ve);
        seen[3] = UtilityItems.Invoke(ve);
        seen[4] = TrinketItems.Invoke(ve);
        seen[5] = HelmetItem.Invoke(ve);
        seen[6] = visual.Visual;
        seenHashes = ChestHash.Invoke(ve) ^ (LegHash.Invoke(ve) * 31);
        seenGeneration = Generation;
        seenHelmetsHidden = helmetsHidden;
        seenBearTop = ZalrotroVisual.BearTopShown(ve);
        applied = true;
        // These sentinel values make SyncMorphs treat all four weights as changed.
        for (int i = 0; i < morphWeights.Length; i++) {
            morphWeights[i] = -1f;
        }

        // Schedules the cloth fit for now. The SyncMorphs call that follows in Sync usually moves
        // it 0.3 s later.
        clothFitAt = Time.time;
    }

    /// <summary>
    /// The prefab name of the item with this hash, or an empty string.
    /// </summary>
    private static string ItemName(int hash) {
        // A hash of 0, a missing ObjectDB or an unknown hash all give "".
        GameObject item = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        return item ? item.name : "";
    }

    /// <summary>
    /// Strips an FW_ or SP_ prefix, so a copied item uses the refits of the armour it copies.
    /// </summary>
    private static string RefitName(string item) {
        // Length > 3 leaves a bare "FW_" unchanged. "SP_ArmorBerserkerChest" becomes
        // "ArmorBerserkerChest".
        if (item.Length > 3 && (item.StartsWith("FW_", StringComparison.Ordinal) || item.StartsWith("SP_", StringComparison.Ordinal))) {
            return item.Substring(3);
        }

        return item;
    }

    /// <summary>
    /// Refits every renderer an armour item puts on the Zalrotro body. Anything it could not
    /// refit is hidden rather than left floating somewhere the Zalrotro's mesh does not go.
    /// <paramref name="reattach"/> is set when the item should be equipped again.
    /// </summary>
    private bool Handle(List<GameObject> instances, string item, Transform model, ref bool reattach, Transform helmetSocket = null) {
        // A missing list reports nothing visible.
        if (instances == null) {
            return false;
        }

        // True once any renderer was refitted or kept as cloth.
        bool any = false;
        // The stripped name goes into skin and rigid keys. Cloth, other and cover keys use the
        // full item name.
        string shape = RefitName(item);
        foreach (GameObject instance in instances) {
            if (!instance) {
                continue;
            }
            // Any instance for which ArmorCloth.Fits returns true asks for a re-equip.
            if (ArmorCloth.Fits(instance, target, item)) {
                reattach = true;
            }

            Renderer[] existing = instance.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < existing.Length; r++) {
                Renderer renderer = existing[r];
                // Particle renderers have no mesh to refit and stay as they are.
                if (renderer.GetType().Name == "ParticleSystemRenderer") {
                    continue;
                }
                Piece piece = new Piece { renderer = renderer };
                MeshFilter meshFilter;
                // A renderer already on the body is kept as cloth, unless it is an auto-fit mesh
                // for an item no longer allowed. Such a mesh is not recorded at all, so it is
                // neither hidden nor restored, and it asks for a re-equip.
                if (ArmorCloth.OnZalrotro(renderer, model)) {
                    SkinnedMeshRenderer existingCloth = renderer as SkinnedMeshRenderer;
                    if (existingCloth != null && existingCloth.sharedMesh && existingCloth.sharedMesh.name.Contains("_zalrotro_autofit") && !ArmorAutoFit.Allowed(item)) {
                        reattach = true;
                    } else {
                        piece.cloth = true;
                        piece.key = "cloth|" + item + "|" + renderer.name;
                        pieces.Add(piece);
                        any = true;
                    }
                } else {
                    Mesh refit = null;
                    SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                    if (skin != null && skin.sharedMesh && body) {
                        // The key joins the stripped item name, renderer name and mesh key. An
                        // authored refit is tried first, and auto-fit runs only when none exists
                        // and the item is allowed.
                        piece.key = "skin|" + shape + "|" + skin.name + "|" + ArmorAssets.MeshKey(skin.sharedMesh);
                        refit = ArmorAssets.Get(target, piece.key);
                        // A helmet mesh without bind poses is fitted as a rigid piece.
                        bool rigid = refit == null && helmetSocket != null && skin.sharedMesh.bindposes.Length == 0;
                        if (refit == null && ArmorAutoFit.Allowed(item)) {
                            refit = rigid ? ArmorAutoFit.FitRigid(target, skin, skin.sharedMesh, helmetSocket, body) : ArmorAutoFit.Fit(target, skin, body);
                        }

                        if (refit != null && ArmorCloth.Fits(instance, target, item)) {
                            reattach = true;
                        }

                        // A rigid refit swaps only the mesh and keeps its own bones. piece.morph
                        // stays empty, so SyncMorphs never weights it.
                        if (refit != null && rigid) {
                            piece.swapped = true;
                            piece.mesh = skin.sharedMesh;
                            piece.bones = skin.bones;
                            piece.root = skin.rootBone;
                            piece.offscreen = skin.updateWhenOffscreen;
                            skin.sharedMesh = refit;
                        } else if (refit != null) {
                            // A skinned refit is rebound to the body's bones and root so it
                            // deforms with the body. The originals are saved for RestorePieces.
                            piece.swapped = true;
                            piece.mesh = skin.sharedMesh;
                            piece.bones = skin.bones;
                            piece.root = skin.rootBone;
                            piece.offscreen = skin.updateWhenOffscreen;
                            skin.sharedMesh = refit;
                            skin.bones = body.bones;
                            skin.rootBone = body.rootBone;
                            skin.updateWhenOffscreen = true;

                            piece.morph = Array.ConvertAll(Morphs, (string m) => refit.GetBlendShapeIndex(m));
                            if (shape == VileboneChest) {
                                // -1 makes SyncMorphs skip this slot.
                                piece.morph[1] = -1;
                            }

                            // A refit with more submeshes than the renderer has materials gets
                            // masked materials for the extra slots.
                            if (refit.subMeshCount > skin.sharedMaterials.Length && skin.sharedMaterial) {
                                // The original array is kept for RestorePieces. Element 1 of the
                                // new array is the mask that FollowMasks watches.
                                piece.materials = skin.sharedMaterials;
                                skin.sharedMaterials = ArmorMask.Materials(skin.sharedMaterial, refit.subMeshCount);
                                piece.mask = skin.sharedMaterials[1];
                            }
                        }
                    } else if (renderer is MeshRenderer && renderer.TryGetComponent(out meshFilter) && meshFilter.sharedMesh) {
                        // The key includes the renderer's index in the instance, so reordering
                        // renderers changes it. Auto-fit for plain meshes happens only for the
                        // helmet.
                        piece.key = "rigid|" + shape + "|" + r + "|" + ArmorAssets.MeshKey(meshFilter.sharedMesh);
                        refit = ArmorAssets.Get(target, piece.key);
                        if (refit == null && ArmorAutoFit.Allowed(item) && helmetSocket && body) {
                            refit = ArmorAutoFit.FitRigid(target, renderer, meshFilter.sharedMesh, helmetSocket, body);
                        }

                        if (refit != null) {
                            piece.swapped = true;
                            piece.filter = meshFilter;
                            piece.mesh = meshFilter.sharedMesh;
                            meshFilter.sharedMesh = refit;
                        }
                    } else {
                        // Other renderer types get a key only for the log and are hidden.
                        piece.key = "other|" + item + "|" + r + "|" + renderer.GetType().Name;
                    }

                    if (!piece.swapped) {
                        // Records whether the renderer was on, so a renderer that was already off
                        // is not turned on by a restore.
                        piece.hidden = renderer.enabled;
                        renderer.enabled = false;
                        if (Warned.Add(piece.key)) {
                            BodyReplacerMod.Log.LogDebug("No refit for " + piece.key + ": hidden on the Zalrotro body.");
                        }
                    } else {
                        any = true;
                    }

                    // Swapped and hidden pieces alike go into the list, because both must be
                    // undone.
                    pieces.Add(piece);
                }
            }
        }

        return any;
    }

    /// <summary>
    /// Records the two overlay textures as a side effect. With both null on the first call nothing
    /// counts as changed, and later each new pair reports true exactly once.
    /// </summary>
    private bool OverlayChanged(VisEquipment ve) {
        Material source = ve.m_bodyModel ? ve.m_bodyModel.sharedMaterial : null;
        Texture chest = source && source.HasProperty(ChestTexId) ? source.GetTexture(ChestTexId) : null;
        Texture legs = source && source.HasProperty(LegsTexId) ? source.GetTexture(LegsTexId) : null;
        if (chest == seenChestOverlay && legs == seenLegsOverlay) {
            return false;
        }

        seenChestOverlay = chest;
        seenLegsOverlay = legs;
        return true;
    }

    /// <summary>
    /// Builds the paint layer for one armour slot from the item's textures. Returns whether
    /// the layer paints, and whether the body's own texture replaced the item's.
    /// </summary>
    private static (bool, bool) Layer(ref Material layer, int hash, string prefix, string target, Material body) {
        // Any missing link (hash, prefab, ItemDrop, armour material, texture, assets or shader)
        // returns (false, false) and leaves the layer material as it was.
        GameObject item = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop;
        Material material = item && item.TryGetComponent(out drop) ? drop.m_itemData.m_shared.m_armorMaterial : null;
        Texture source = material && material.HasProperty(prefix + "Tex") ? material.GetTexture(prefix + "Tex") : null;
        if (!source || !ArmorAssets.Ready || !ArmorAssets.PaintShader) {
            return (false, false);
        }

        // The base game draws a worn set with the character's texture, not the item's,
        // so prefer the body material's own colour whenever it carries one.
        Texture bodyTex = body && body.HasProperty(prefix + "Tex") ? body.GetTexture(prefix + "Tex") : null;
        // Example: the body carries its own chest texture different from the item's, so this is
        // true and that texture is painted.
        bool recoloured = bodyTex && bodyTex != source;
        if (bodyTex) {
            source = bodyTex;
        }

        // Created once per slot and per component, then retextured on later calls.
        if (layer == null) {
            layer = new Material(ArmorAssets.PaintShader) {
                name = "zalrotro_armor_paint" + prefix,
                renderQueue = ZalrotroTattoos.PaintQueue
            };
        }

        layer.SetTexture("_MainTex", source);

        // The item's authored cover mask gates the paint band; an item without one paints in full.
        Texture2D cover = ArmorAssets.GetTexture(target, "cover|" + item.name + "|" + prefix);
        layer.SetTexture("_CoverMask", cover ? cover : Texture2D.whiteTexture);

        // The item's own normal and metal maps for this layer.
        layer.SetTexture("_BumpMap", material.HasProperty(prefix + "BumpMap") && material.GetTexture(prefix + "BumpMap") ? material.GetTexture(prefix + "BumpMap") : null);
        layer.SetTexture("_MetalMap", material.HasProperty(prefix + "Metal") && material.GetTexture(prefix + "Metal") ? material.GetTexture(prefix + "Metal") : null);
        return (true, recoloured);
    }

    /// <summary>
    /// Swaps a layer's texture for an authored one, painted without a cover mask.
    /// </summary>
    private static bool BearLayer(Material layer, string name) {
        // Without the authored texture the layer keeps what Layer set, and false tells Apply not
        // to add the paw.
        Texture2D coverage = BearPaint.Get(name);
        if (!coverage) {
            return false;
        }

        layer.SetTexture("_MainTex", coverage);
        layer.SetTexture("_CoverMask", Texture2D.whiteTexture);
        return true;
    }

    /// <summary>
    /// Any missing link (switch, body, paint mesh, decal mesh, material) turns the paw off.
    /// Otherwise it is built once beside the body with the body's bones. Its weights arrive from
    /// the SyncMorphs following Apply, which pushes them all after the reset.
    /// </summary>
    private void ShowBearPaw(bool on) {
        Mesh source = on && body ? ArmorAssets.Get(target, "paint") : null;
        Mesh pad = source ? BearPaint.DecalMesh(source) : null;
        Material hands = pad ? BearPaint.PawMaterial() : null;
        if (!hands) {
            if (bearPaw) {
                bearPaw.enabled = false;
            }

            return;
        }

        if (!bearPaw) {
            GameObject go = new GameObject("zalrotro_armor_bear_paw");
            go.layer = body.gameObject.layer;
            go.transform.SetParent(body.transform.parent, false);
            bearPaw = go.AddComponent<SkinnedMeshRenderer>();
            bearPaw.bones = body.bones;
            bearPaw.rootBone = body.rootBone;
            bearPaw.updateWhenOffscreen = true;
            bearPaw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bearPaw.lightProbeUsage = body.lightProbeUsage;
            bearPaw.reflectionProbeUsage = body.reflectionProbeUsage;
        }

        // The indices are recomputed only when the mesh actually changes.
        if (bearPaw.sharedMesh != pad) {
            bearPaw.sharedMesh = pad;
            bearPawMorph = Array.ConvertAll(Morphs, (string m) => pad.GetBlendShapeIndex(m));
        }

        bearPaw.sharedMaterial = hands;
        bearPaw.enabled = true;
    }

    /// <summary>
    /// One painted renderer carries both layers (leg layer first, chest layer second). The
    /// same mesh takes the body's blendshapes, so the paint follows every slider.
    /// </summary>
    private void ShowPaint(ZalrotroVisual visual, bool legs, bool chest) {
        if (!legs && !chest) {
            if (paint) {
                paint.enabled = false;
            }

            return;
        }

        // Built once from the "paint" asset. Without that asset or a body it stays absent, and
        // nothing is drawn.
        if (!paint) {
            Mesh shell = ArmorAssets.Get(target, "paint");
            if (!shell || !body) {
                return;
            }

            GameObject go = new GameObject("zalrotro_armor_paint");
            go.layer = body.gameObject.layer;
            go.transform.SetParent(body.transform.parent, false);
            paint = go.AddComponent<SkinnedMeshRenderer>();
            paint.sharedMesh = shell;
            paint.bones = body.bones;
            paint.rootBone = body.rootBone;
            paint.updateWhenOffscreen = true;
            paint.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            paint.lightProbeUsage = body.lightProbeUsage;
            paint.reflectionProbeUsage = body.reflectionProbeUsage;
            paintMorph = Array.ConvertAll(Morphs, (string m) => shell.GetBlendShapeIndex(m));
        }

        // With only the chest painted, the array holds just the chest layer in slot 0.
        var painted = new List<Material>(2);
        if (legs) {
            painted.Add(legsLayer);
        }

        if (chest) {
            painted.Add(chestLayer);
        }

        paint.sharedMaterials = painted.ToArray();
        paint.enabled = true;
    }

    /// <summary>
    /// Draws the chest's top mesh on the body in the chest item's material, retextured when
    /// the top has a texture of its own.
    /// </summary>
    private bool ShowTop(Mesh mesh, List<GameObject> chestItems, Texture2D texture) {
        // The source is the first chest instance's skinned renderer with a material, searching
        // inactive children too.
        Material source = null;
        if (chestItems != null) {
            foreach (GameObject go in chestItems) {
                if (!go) {
                    continue;
                }

                SkinnedMeshRenderer skin = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skin && skin.sharedMaterial) {
                    source = skin.sharedMaterial;
                    break;
                }
            }
        }

        if (!mesh || !body || !source) {
            if (top) {
                top.enabled = false;
            }

            return false;
        }

        if (texture) {
            // The retextured copy drops the item's bump and metal maps. It is cached so the
            // material count stays bounded across equip changes.
            if (!TopMaterials.TryGetValue((source, texture), out Material coloured) || !coloured) {
                coloured = new Material(source) { name = source.name + "_zalrotro_top" };
                coloured.SetTexture("_MainTex", texture);
                if (coloured.HasProperty("_BumpMap")) {
                    coloured.SetTexture("_BumpMap", null);
                }

                if (coloured.HasProperty("_MetallicGlossMap")) {
                    // Black for the metallic map, so the copy reads as non-metal.
                    coloured.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
                }

                TopMaterials[(source, texture)] = coloured;
            }

            source = coloured;
        }

        if (!top) {
            GameObject go = new GameObject("zalrotro_armor_top");
            go.layer = body.gameObject.layer;
            go.transform.SetParent(body.transform.parent, false);
            top = go.AddComponent<SkinnedMeshRenderer>();
            top.bones = body.bones;
            top.rootBone = body.rootBone;
            top.updateWhenOffscreen = true;
            top.lightProbeUsage = body.lightProbeUsage;
            top.reflectionProbeUsage = body.reflectionProbeUsage;
        }

        // The indices are recomputed only on a mesh change; the weights follow on the next
        // SyncMorphs that sees a change.
        if (top.sharedMesh != mesh) {
            top.sharedMesh = mesh;
            topMorph = Array.ConvertAll(Morphs, (string m) => mesh.GetBlendShapeIndex(m));
        }

        top.sharedMaterial = source;
        top.enabled = true;
        return true;
    }

    /// <summary>
    /// The legs' shoes, drawn with the leg paint layer's textures on a material built from
    /// the shipped shoe shader.
    /// </summary>
    private void ShowShoes(Mesh mesh) {
        // legsLayer persists once Layer has built it, but Apply passes a mesh only while the legs
        // are painted.
        if (!mesh || !body || !ArmorAssets.ShoeShader || !legsLayer) {
            if (shoes) {
                shoes.enabled = false;
            }

            return;
        }

        if (!shoes) {
            GameObject go = new GameObject("zalrotro_armor_shoes");
            go.layer = body.gameObject.layer;
            go.transform.SetParent(body.transform.parent, false);
            shoes = go.AddComponent<SkinnedMeshRenderer>();
            shoes.bones = body.bones;
            shoes.rootBone = body.rootBone;
            shoes.updateWhenOffscreen = true;
            shoes.lightProbeUsage = body.lightProbeUsage;
            shoes.reflectionProbeUsage = body.reflectionProbeUsage;
        }

        if (shoeLayer == null) {
            shoeLayer = new Material(ArmorAssets.ShoeShader) {
                name = "zalrotro_armor_shoes"
            };
        }

        // Copied on every call, so the shoes follow whatever Layer (or BearLayer, which sets only
        // _MainTex) last wrote to the leg layer.
        foreach (string property in new[] { "_MainTex", "_BumpMap", "_MetalMap" }) {
            shoeLayer.SetTexture(property, legsLayer.GetTexture(property));
        }

        shoes.sharedMesh = mesh;
        shoes.sharedMaterial = shoeLayer;
        shoes.enabled = true;
    }

    /// <summary>
    /// Reads the body's four weights and counts a shape the body lacks as 0. On any difference it
    /// pushes the weights to every swapped piece and extra, and it reschedules the cloth fit and
    /// the cape check.
    /// </summary>
    private void SyncMorphs() {
        if (!body) {
            return;
        }

        bool changed = false;
        for (int i = 0; i < Morphs.Length; i++) {
            // With bodyMorph { 3, -1, 5, 7 }, index 1 reads 0 and the others read the body's
            // shapes 3, 5 and 7.
            float w = bodyMorph.Length > i && bodyMorph[i] >= 0 ? body.GetBlendShapeWeight(bodyMorph[i]) : 0f;
            if (w != morphWeights[i]) {
                morphWeights[i] = w;
                changed = true;
            }
        }

        if (!changed) {
            return;
        }

        breastSince = Time.time;
        // Each further change pushes the fit back again, so a slider drag delays the fit until 0.3
        // s after the last step.
        clothFitAt = Time.time + 0.3f;
        foreach (Piece p in pieces) {
            if (!p.swapped) {
                continue;
            }

            var skin = p.renderer as SkinnedMeshRenderer;
            if (skin != null && skin) {
                for (int i = 0; i < p.morph.Length; i++) {
                    if (p.morph[i] >= 0) {
                        skin.SetBlendShapeWeight(p.morph[i], morphWeights[i]);
                    }
                }
            }
        }

        if (paint) {
            for (int i = 0; i < paintMorph.Length; i++) {
                if (paintMorph[i] >= 0) {
                    paint.SetBlendShapeWeight(paintMorph[i], morphWeights[i]);
                }
            }
        }

        if (top) {
            for (int i = 0; i < topMorph.Length; i++) {
                if (topMorph[i] >= 0) {
                    top.SetBlendShapeWeight(topMorph[i], morphWeights[i]);
                }
            }
        }

        if (bearPaw) {
            for (int i = 0; i < bearPawMorph.Length; i++) {
                if (bearPawMorph[i] >= 0) {
                    bearPaw.SetBlendShapeWeight(bearPawMorph[i], morphWeights[i]);
                }
            }
        }
    }

    /// <summary>
    /// Pieces whose renderer was destroyed are skipped. A filter marks a plain mesh piece. The
    /// saved materials are put back only if they were replaced, and only renderers this class
    /// turned off are turned back on. Clearing the list makes a second call do nothing.
    /// </summary>
    private void RestorePieces() {
        foreach (Piece p in pieces) {
            if (!p.renderer) {
                continue;
            }

            if (p.swapped) {
                if (p.filter) {
                    p.filter.sharedMesh = p.mesh;
                } else if (p.renderer is SkinnedMeshRenderer skin) {
                    skin.sharedMesh = p.mesh;
                    skin.bones = p.bones;
                    skin.rootBone = p.root;
                    skin.updateWhenOffscreen = p.offscreen;
                    if (p.materials != null) {
                        skin.sharedMaterials = p.materials;
                    }
                }
            }

            if (p.hidden) {
                p.renderer.enabled = true;
            }
        }

        pieces.Clear();
    }

    /// <summary>
    /// Slots whose instances carry runtime cloth get their hash set to 0, the same trigger
    /// RebuildCapes uses. The extras are only disabled, so a later Apply reuses them.
    /// </summary>
    internal void Restore(VisEquipment ve, ZalrotroVisual visual) {
        if (Carries(ChestItems.Invoke(ve))) { ChestHash.Invoke(ve) = 0; }
        if (Carries(LegItems.Invoke(ve))) { LegHash.Invoke(ve) = 0; }
        if (Carries(ShoulderItems.Invoke(ve))) { ShoulderHash.Invoke(ve) = 0; }
        RestorePieces();
        if (paint) {
            paint.enabled = false;
        }

        if (shoes) {
            shoes.enabled = false;
        }

        if (top) {
            top.enabled = false;
        }

        if (bearPaw) {
            bearPaw.enabled = false;
        }

        visual.ChestCovered = false;
        visual.LegsCovered = false;
        applied = false;
        // Emptying the set lets every slot be re-equipped again after the next Apply.
        reattached.Clear();
        // applied being false already forces Apply; clearing these also makes the visual count as
        // new there, which rebuilds the extras.
        for (int i = 0; i < seen.Length; i++) {
            seen[i] = null;
        }
    }

    /// <summary>Undoes the refit and removes this component.</summary>
    internal void Unload(VisEquipment ve, ZalrotroVisual visual) {
        // Destroy(this) then runs OnDestroy, which removes the extras and the layer materials.
        if (applied) {
            Restore(ve, visual);
        }

        Destroy(this);
    }

    /// <summary>
    /// Frees what this component created. The static TopMaterials cache is shared, so it is not
    /// touched here.
    /// </summary>
    private void OnDestroy() {
        if (paint) {
            Destroy(paint.gameObject);
        }

        if (shoes) {
            Destroy(shoes.gameObject);
        }

        if (top) {
            Destroy(top.gameObject);
        }

        if (bearPaw) {
            Destroy(bearPaw.gameObject);
        }

        if (chestLayer) {
            Destroy(chestLayer);
        }

        if (legsLayer) {
            Destroy(legsLayer);
        }

        if (shoeLayer) {
            Destroy(shoeLayer);
        }
    }
}
}
