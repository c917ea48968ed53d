/*
 * Holds one design number and one ink index per tattoo area. It converts them to and from
 * comma-separated design.ink pairs written in invariant culture. Equality and hashing compare the
 * encoded text, so every choice with no design is equal and encodes as null.
 */
using System;
using System.Globalization;
using System.Text;

namespace BodyReplacer;

// What a player has chosen to show: per area, the design (1..count, 0 = none) and the
// colour from the palette. Encoded as comma-separated design.ink pairs, one per area.
internal sealed class TattooChoice : IEquatable<TattooChoice>
{
    public const string Key = "zalrotro_tattoo_v1";

    public readonly int[] Designs = new int[TattooDesigns.AreaCount];
    public readonly int[] Inks = new int[TattooDesigns.AreaCount];

    public bool IsNone => Array.TrueForAll(Designs, d => d <= 0);
    public bool Has(TattooArea area) => Designs[(int)area] > 0;

    public TattooChoice Copy()
    {
        var copy = new TattooChoice();
        Array.Copy(Designs, copy.Designs, Designs.Length);
        Array.Copy(Inks, copy.Inks, Inks.Length);
        return copy;
    }

    /// <summary>
    /// Areas with design 0 still write their ink, so two choices that differ only in such an ink
    /// are unequal. Over two areas, designs 2 and 0 with inks 1 and 0 would encode as 2.1,0.0.
    /// </summary>
    public string Encode()
    {
        if (IsNone)
        {
            return null;
        }
        var text = new StringBuilder();
        for (var i = 0; i < Designs.Length; i++)
        {
            if (i > 0)
            {
                text.Append(',');
            }
            text.Append(Designs[i].ToString(CultureInfo.InvariantCulture)).Append('.').Append(Inks[i].ToString(CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    /// <summary>
    /// Parts beyond AreaCount are ignored. A pair that fails to parse or is out of range leaves its
    /// area at design 0 and ink 0, and null or empty text yields an empty choice.
    /// </summary>
    public static TattooChoice Parse(string text)
    {
        var choice = new TattooChoice();
        if (string.IsNullOrEmpty(text))
        {
            return choice;
        }
        var parts = text.Split(',');
        for (var i = 0; i < parts.Length && i < TattooDesigns.AreaCount; i++)
        {
            var pair = parts[i].Split('.');
            if (pair.Length == 2 && int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var design)
                && int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ink)
                && design > 0 && design <= TattooDesigns.DesignCount((TattooArea)i) && ink >= 0 && ink < TattooDesigns.Inks.Length)
            {
                choice.Designs[i] = design;
                choice.Inks[i] = ink;
            }
        }
        return choice;
    }

    public bool Equals(TattooChoice other) => other != null && Encode() == other.Encode();
    public override bool Equals(object obj) => Equals(obj as TattooChoice);
    public override int GetHashCode() => (Encode() ?? "").GetHashCode();
}
