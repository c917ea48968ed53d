/*
 * Describes one replacement body as plain data: prefab, rig, renderer and bone names, plus feature
 * flags. Female and Male build the two filled-in profiles from a loaded prefab and rig. For and
 * ForModel resolve a player to whichever of the two stored profiles its model index and settings
 * currently enable.
 */
using Jotunn.Extensions;
using UnityEngine;

namespace BodyReplacer
{
    // Everything that differs between the female body and the male body, gathered in one place.
    internal sealed class BodyProfile
    {
        /// <summary>
        /// Male always sets this to "male"; Female takes it from the caller.
        /// </summary>
        public string Target = "female";
        public GameObject Prefab;
        public RigData Rig;

        public string VisualName = "zalrotro_female_visual"; // prefab inside the bundle
        public bool IsFemale = true;

        /// <summary>
        /// Neither factory sets Styles, so it stays an empty array rather than null.
        /// </summary>
        public int[] Styles = System.Array.Empty<int>();
        public string BodyRenderer = "";
        public string HeadRenderer = "";
        public string EyesRenderer = "";
        /// <summary>
        /// Null unless Female sets it, so the male profile has no bra renderer name.
        /// </summary>
        public string BraRenderer;
        public string PantsRenderer;
        public string JawBone = "f_jaw";
        public float MuscleDefault = 50f;
        /// <summary>
        /// Female turns on only Morphs; Male turns on MuscleSlider and Beards and leaves Morphs
        /// off.
        /// </summary>
        public bool Morphs;
        public bool MuscleSlider;
        public bool Beards;

        public static BodyProfile Female(GameObject prefab, RigData rig, string target) => new()
        {
            Target = target,
            Prefab = prefab,
            Rig = rig,
            VisualName = "zalrotro_female_visual",
            IsFemale = true,
            BodyRenderer = "zalrotro_female_body",
            HeadRenderer = "zalrotro_female_head",
            EyesRenderer = "zalrotro_female_eyes",
            BraRenderer = "zalrotro_female_bra",
            PantsRenderer = "zalrotro_female_pants",
            JawBone = "f_jaw",
            Morphs = true,
        };

        public static BodyProfile Male(GameObject prefab, RigData rig) => new()
        {
            Target = "male",
            Prefab = prefab,
            Rig = rig,
            VisualName = "zalrotro_male_visual",
            IsFemale = false,
            BodyRenderer = "zalrotro_male_body",
            HeadRenderer = "zalrotro_male_head",
            EyesRenderer = "zalrotro_male_eyes",
            PantsRenderer = "zalrotro_male_shorts",
            JawBone = "m_jaw",
            Morphs = false,
            MuscleSlider = true,
            MuscleDefault = 50f,
            Beards = true,
        };

        // Each model carries the profile its own setting enables; null when that setting is off.
        public static BodyProfile ForModel(int model) => model switch
        {
            0 => ZalrotroSettings.MaleZalrotro ? BodyReplacerMod.MaleProfile : null,
            1 => ZalrotroSettings.FemaleZalrotro ? BodyReplacerMod.FemaleProfile : null,
            _ => null,
        };

        /// <summary>
        /// A null or destroyed player converts to false here, so this returns null instead of
        /// reading its model.
        /// </summary>
        public static BodyProfile For(Player p) =>
            p ? ForModel(p.GetPlayerModel()) : null;
    }
}
