/*
 * Harmony transpilers rewrite VisEquipment.SetChestEquipped and SetLegEquipped so that each call
 * to Material.GetTexture(int) goes to TextureOrNull, which checks HasProperty first. Swap edits
 * the matching instructions in place while it streams them, so their order and labels are kept.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BodyReplacer;

// Replaces Material.GetTexture(int) in the chest and leg equip code with a
// version that returns null when the material lacks the property.
internal static class ArmorLayerReads
{
	private static readonly MethodInfo GetTexture = AccessTools.Method(
		typeof(Material), "GetTexture", new[] { typeof(int) });
	private static readonly MethodInfo Checked = AccessTools.Method(
		typeof(ArmorLayerReads), nameof(TextureOrNull));

	private static Texture TextureOrNull(Material material, int id)
	{
		return material.HasProperty(id) ? material.GetTexture(id) : null;
	}

	private static IEnumerable<CodeInstruction> Swap(
		IEnumerable<CodeInstruction> code)
	{
		foreach (var instruction in code)
		{
			if (instruction.Calls(GetTexture))
			{
				// The material and id already on the stack become the static helper's two
				// arguments, in the same order; Call is needed because the helper is static.
				instruction.opcode = OpCodes.Call;
				instruction.operand = Checked;
			}

			yield return instruction;
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
	private static class Chest
	{
		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> code) => Swap(code);
	}

	[HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
	private static class Legs
	{
		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> code) => Swap(code);
	}
}
