/*
 * Answers whether development actions are allowed by reading GameMain's sandbox-tools flag.
 */
using UnityEngine;
using HarmonyLib;

namespace JalsaTec
{
    internal static class DevelopmentKeys37G
    {
        internal static bool Allowed() { return GameMain.sandboxToolsEnabled; }
    }
}
