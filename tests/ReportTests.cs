/*
 * Drives CatAPIPlugin the way the host does and checks its console output. The test fills Harness
 * with a failure, a conflict with a loaded plugin, one with an absent plugin, an advisory, and two
 * mods patching ReportedGame.Output. It then expects Start to report all of these except the
 * absent conflict.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace CatAPI.Tests {
  public static class ReportedGame {
    public static int Output() => 1;
  }

  static class ReportedPatch {
    [HarmonyPatch(typeof(ReportedGame), nameof(ReportedGame.Output)), HarmonyPostfix]
    static void Add(ref int __result) => __result += 10;
  }

  public class ReportTests {
    // 像宿主那样按名字调用插件的 Awake / Start / Update，返回这期间写到控制台的日志
    static string Run(CatAPIPlugin plugin, string step) {
      var saved = Console.Out;
      var log = new StringWriter();
      Console.SetOut(log);
      // Awake, Start and Update are private, so NonPublic is needed to find them.
      try { typeof(CatAPIPlugin).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null); }
      finally { Console.SetOut(saved); }
      return log.ToString();
    }

    [Fact]
    public void StartReportsWhatModsRegistered() {
      // Registering this GUID lets the conflict with rep.loaded and the advisory that needs it
      // appear in the report.
      Chainloader.PluginInfos["rep.loaded"] = new PluginInfo();
      Harness.ReportFailure("rep.mod", "rep.Feature", "rep.failure", "rep.failure");
      Harness.RegisterConflict("rep.mod", "rep.loaded", "LoadedClash", "rep.note");
      Harness.RegisterConflict("rep.mod", "rep.absent", "AbsentClash");
      Harness.RegisterCompatibilityAdvisory("rep.mod", new[] { "rep.loaded" }, "rep.advice", "rep.advice");
      Harness.PatchAll(new Harmony("rep.a"), typeof(ReportedPatch), new PatchOptions { ModName = "Rep A" });
      Harness.PatchAll(new Harmony("rep.b"), typeof(ReportedPatch), new PatchOptions { ModName = "Rep B" });

      var plugin = new CatAPIPlugin();
      Run(plugin, "Awake");
      var log = Run(plugin, "Start");
      Assert.Contains("rep.Feature -> -: rep.failure", log);
      Assert.Contains("LoadedClash: rep.note", log);
      Assert.DoesNotContain("AbsentClash", log);
      Assert.Contains("rep.advice", log);
      Assert.Contains("ReportedGame.Output", log);
      Assert.Contains("Rep A, Rep B", log);

      // Nothing changed since Start, so Update writes nothing; a new notice raises ChangeCount,
      // and the next Update reports again.
      Assert.Equal("", Run(plugin, "Update"));
      Harness.Report(NoticeLevel.Warning, "rep.mod", "rep.later", "rep.later");
      Assert.Contains("rep.later", Run(plugin, "Update"));
    }
  }
}
