using CommonAPI; using UnityEngine;
namespace JalsaTec {
internal static class DevelopmentKeys37G {
 /// <summary>
 /// Development keys only work while sandbox tools are enabled.
 /// </summary>
 internal static bool Allowed(){return GameMain.sandboxToolsEnabled;}
}
}
