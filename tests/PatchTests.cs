/*
 * Runs Harness.PatchAll on small Vanilla methods, with each test patching its own target so tests
 * do not see each other's patches. The patch classes cover a matching guard, a mismatched one, a
 * missing target, a method of no known patch kind, no guard, a failure handed to OnFailure, and
 * one target taken by several Harmony ids. The last test hashes methods directly with Cecil.
 */
using System.Linq;
using HarmonyLib;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Harness 的状态是全局的

namespace CatAPI.Tests {
  /// <summary>测试里的“原版”方法：每个测试各打一个，互不干扰。</summary>
  public static class Vanilla {
    public const string OneHash = "145BDE790DC0E6B26A59E249A2E465A686A440968BE14BF1BB251E41E37EF4E3";  // 方法体 ldc.i4.1; ret
    public static int Guarded() => 1;
    public static int Mismatched() => 1;
    public static int Unguarded() => 1;
    public static int Quiet() => 1;
    public static int Kindless() => 1;
    public static int Shared() => 1;
    public static int Other() => 2;
  }

  static class GuardedPatch {
    [HarmonyPatch(typeof(Vanilla), nameof(Vanilla.Guarded)), HarmonyPostfix, Guard(Vanilla.OneHash)]
    static void Add(ref int __result) => __result += 10;
  }

  static class MismatchedPatch {
    /// <summary>
    /// Eight hex digits cannot equal the 64-digit output of Fingerprint.Hash, so this guard never
    /// matches.
    /// </summary>
    [HarmonyPatch(typeof(Vanilla), nameof(Vanilla.Mismatched)), HarmonyPostfix, Guard("DEADBEEF")]
    static void Add(ref int __result) => __result += 10;
  }

  [HarmonyPatch(typeof(Vanilla))]
  static class BrokenPatches {
    /// <summary>
    /// No Vanilla method has this name, so the expected failure has ? as its target.
    /// </summary>
    [HarmonyPatch("NoSuchMethod"), HarmonyPostfix]
    static void Missing() { }
    /// <summary>
    /// This method has no prefix or postfix attribute, and its name is not one Harmony treats as a
    /// patch kind, so it is expected to be listed as a failure.
    /// </summary>
    [HarmonyPatch(nameof(Vanilla.Kindless))]
    static void Tweak() { }
  }

  [HarmonyPatch(typeof(Vanilla), nameof(Vanilla.Unguarded))]
  static class UnguardedPatch {
    /// <summary>
    /// This method also lacks a kind attribute, but the name Postfix lets Harmony apply it as one.
    /// </summary>
    [HarmonyPatch]
    static void Postfix(ref int __result) => __result += 10;
  }

  static class QuietPatch {
    [HarmonyPatch(typeof(Vanilla), nameof(Vanilla.Quiet)), HarmonyPrefix, Guard("DEADBEEF")]
    static void Skip() { }
  }

  static class SharedPatch {
    [HarmonyPatch(typeof(Vanilla), nameof(Vanilla.Shared)), HarmonyPostfix]
    static void Add(ref int __result) => __result += 10;
  }

  public class PatchTests {
    [Fact]
    public void MatchingGuardIsApplied() {
      Harness.PatchAll(new Harmony("test.guarded"), typeof(GuardedPatch));
      Assert.Equal(11, Vanilla.Guarded());
    }

    [Fact]
    public void MismatchedGuardSkipsAndNamesBothFingerprints() {
      Harness.PatchAll(new Harmony("test.mismatched"), typeof(MismatchedPatch));
      Assert.Equal(1, Vanilla.Mismatched());
      // With no ModName given, Mod is expected to be the Harmony id.
      var f = Assert.Single(Harness.Failures, x => x.Mod == "test.mismatched");
      Assert.Equal("Vanilla.Mismatched", f.Target);
      Assert.Contains("DEADBEEF", f.Reason);
      Assert.Contains(Vanilla.OneHash, f.Reason);
    }

    [Fact]
    public void MissingTargetAndUnknownKindAreListed() {
      Harness.PatchAll(new Harmony("test.broken"), typeof(BrokenPatches));
      var patches = Harness.Failures.Where(x => x.Mod == "test.broken").Select(x => x.Patch + " -> " + x.Target);
      Assert.Equal(new[] { "BrokenPatches.Missing -> ?", "BrokenPatches.Tweak -> Vanilla.Kindless" }, patches);
    }

    [Fact]
    public void PatchWithoutGuardIsApplied() {
      Harness.PatchAll(new Harmony("test.unguarded"), typeof(UnguardedPatch));
      Assert.Equal(11, Vanilla.Unguarded());
    }

    [Fact]
    public void OnFailureFalseKeepsFailureOutOfList() {
      PatchFailure seen = null;
      Harness.PatchAll(new Harmony("test.quiet"), typeof(QuietPatch), new PatchOptions { OnFailure = f => { seen = f; return false; } });
      Assert.Equal("QuietPatch.Skip", seen.Patch);
      Assert.DoesNotContain(Harness.Failures, x => x.Mod == "test.quiet");
    }

    [Fact]
    public void SecondModIsAskedUnlessDeclaredCompatible() {
      Harness.PatchAll(new Harmony("test.shared.a"), typeof(SharedPatch), new PatchOptions { ModName = "Mod A" });
      SharedTarget asked = null;
      // Mod B is asked through OnShared, with Others naming Mod A; returning false keeps B out, so
      // Shared gives 1 + 10 = 11.
      Harness.PatchAll(new Harmony("test.shared.b"), typeof(SharedPatch), new PatchOptions { OnShared = s => { asked = s; return false; } });
      Assert.Equal(new[] { "Mod A" }, asked.Others);
      Assert.Equal(11, Vanilla.Shared());

      // After this declaration, c must not be asked, since its OnShared would throw; 21 = 1 + 10 +
      // 10 shows both postfixes applied.
      Harness.DeclareCompatible("test.shared.c", "test.shared.a");
      Harness.PatchAll(new Harmony("test.shared.c"), typeof(SharedPatch), new PatchOptions { OnShared = s => throw new System.Exception("asked") });
      Assert.Equal(21, Vanilla.Shared());
    }

    [Fact]
    public void FingerprintFollowsTheBody() {
      using (var module = ModuleDefinition.ReadModule(typeof(Vanilla).Assembly.Location)) {
        var type = module.GetType(typeof(Vanilla).FullName);
        string Hash(string name) => Fingerprint.Hash(type.Methods.Single(m => m.Name == name));
        // The same body gives the same fingerprint; Other returns 2 instead of 1, so its
        // fingerprint differs.
        Assert.Equal(Hash(nameof(Vanilla.Guarded)), Hash(nameof(Vanilla.Quiet)));
        Assert.NotEqual(Hash(nameof(Vanilla.Guarded)), Hash(nameof(Vanilla.Other)));
      }
    }
  }
}
