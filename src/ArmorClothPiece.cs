/*
 * Declares an empty MonoBehaviour component with no data or behaviour of its own.
 */
using HarmonyLib;
using UnityEngine;

namespace BodyReplacer;

internal sealed class ArmorClothPiece : MonoBehaviour { }
