// 示例 mod：像普通 mod 那样调用 CatAPI。Game 是一小段代替游戏代码的桩（stand-in for the game's code）。
using BepInEx;
using CatAPI;
using HarmonyLib;

namespace ExampleMod {
  public static class Game {
    /// <summary>
    /// Output(5) gives 10 unpatched; the Double postfix turns that 10 into 20, the value the log
    /// line in Awake prints.
    /// </summary>
    public static int Output(int level) => level * 2;
  }

  /// <summary>
  /// This class-level attribute names the target for every method below, so their own
  /// [HarmonyPatch] takes no arguments.
  /// </summary>
  [HarmonyPatch(typeof(Game), nameof(Game.Output))]
  static class Patches {
    // 指纹与当前的 Game.Output 一致：应用，产量翻倍
    [HarmonyPatch, HarmonyPostfix, Guard("8025151BF5EF5C8525C7ADC59D61A381C3B96A026929F21D181ECC516A96858D")]
    static void Double(ref int __result) => __result *= 2;

    // 指纹是按旧版 Game.Output 写的：跳过，失败里给出期望的和当前的指纹
    [HarmonyPatch, HarmonyPrefix, Guard("0000000000000000000000000000000000000000000000000000000000000000")]
    static bool Zero(ref int __result) {
      __result = 0;
      // A prefix returning false makes Harmony skip the original, so Output would give 0.
      return false;
    }
  }

  [BepInPlugin("com.example.dsp.examplemod", "ExampleMod", "1.0.0")]
  public sealed class ExampleModPlugin : BaseUnityPlugin {
    void Awake() {
      Harness.PatchAll(new Harmony("com.example.dsp.examplemod"), typeof(Patches), new PatchOptions { ModName = "ExampleMod" });
      Logger.LogInfo("Game.Output(5) = " + Game.Output(5) + " (unpatched: 10)");
    }
  }
}
