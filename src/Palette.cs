using System;
using CrackLargerLobbies.Config;
using HarmonyLib;
using UnityEngine;

namespace CrackLargerLobbies
{
    /// <summary>
    /// Player colours past the game's own: the base colours first, then one colour a slot from
    /// RoomMath.ExtraHue.
    /// </summary>
    public static class Palette
    {
        public static Color[] Extend(Color[] baseColors, int count)
        {
            var colors = new Color[Math.Max(baseColors.Length, count)];
            Array.Copy(baseColors, colors, baseColors.Length);
            for (int i = baseColors.Length; i < colors.Length; i++)
                colors[i] = Color.HSVToRGB(RoomMath.ExtraHue(i - baseColors.Length), 0.8f, 0.95f);
            return colors;
        }
    }

    /// <summary>
    /// With ExtendColors on, an index past the game's own colours gets its own colour instead of
    /// repeating index % 4.
    /// </summary>
    [HarmonyPatch(typeof(PlayerBlips), nameof(PlayerBlips.ColorForIndex))]
    internal static class P_Blips_Color
    {
        static readonly AccessTools.FieldRef<PlayerBlips, Color[]> Colors =
            AccessTools.FieldRefAccess<PlayerBlips, Color[]>("colors");

        static void Postfix(PlayerBlips __instance, int index, ref Color __result)
        {
            try
            {
                if (ModConfig.ExtendColors == null || !ModConfig.ExtendColors.Value) return;
                var own = Colors(__instance);
                if (own == null || index < own.Length) return;
                __result = Palette.Extend(own, index + 1)[index];
            }
            catch (Exception e) { Plugin.Fault("Blips.Color", e); }
        }
    }
}
