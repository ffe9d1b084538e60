/*
 * Checks what Harness records through its reporting calls: failures with no patch target,
 * conflicts kept once per mod and other plugin, deduplicated advisories, notices that need an
 * owning mod, plugin lookup in Chainloader.PluginInfos, and failure reasons that follow the UI
 * culture.
 */
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace CatAPI.Tests {
  public class RecordTests {
    [Fact]
    public void FailuresAndConflictsAreRecorded() {
      Harness.ReportFailure("rec.mod", "Feature", "坏了", "broken");
      // A failure reported outside patching is expected to carry - as its target.
      Assert.Equal("-", Assert.Single(Harness.Failures, f => f.Mod == "rec.mod").Target);

      Harness.RegisterConflict("rec.mod", "rec.other", "Other");
      Harness.RegisterConflict("rec.mod", "rec.other", "Other", "again");
      Harness.RegisterConflict("rec.mod2", "rec.other");
      // The repeated call for the same pair adds no entry, so rec.mod appears once even though its
      // note differs.
      Assert.Equal(new[] { "rec.mod", "rec.mod2" }, Harness.Conflicts.Where(c => c.OtherGuid == "rec.other").Select(c => c.Mod));
    }

    [Fact]
    public void AdvisoriesAreDedupedAndNeedGuids() {
      Harness.RegisterCompatibilityAdvisory("adv.mod", new[] { "adv.b", "adv.a" }, "提示", "advice");
      Harness.RegisterCompatibilityAdvisory("adv.mod", new[] { "adv.a", "adv.b" }, "提示", "advice");
      Harness.RegisterCompatibilityAdvisory("adv.mod", new[] { "adv.a", "adv.b" }, "提示", "advice", advisoryId: "adv.own");
      Harness.RegisterCompatibilityAdvisory("adv.mod", new string[0], "提示", "advice");
      // The first two calls list the same GUIDs in different order and share one key, made from
      // the mod and the sorted GUIDs. An explicit advisoryId replaces that key, and an empty GUID
      // list adds nothing.
      Assert.Equal(new[] { "adv.mod|adv.a,adv.b", "adv.own" }, Harness.Advisories.Where(a => a.ReporterMod == "adv.mod").Select(a => a.DedupeKey));
    }

    [Fact]
    public void ReportNeedsAMod() {
      Harness.Report(NoticeLevel.Error, null, "无主", "ownerless");
      Harness.Report(NoticeLevel.Error, "note.mod", null, "please update");
      Assert.DoesNotContain(Harness.Notices, n => n.SummaryEn == "ownerless");
      // A null Chinese summary is expected to fall back to the English one.
      Assert.Equal("please update", Assert.Single(Harness.Notices, n => n.Mod == "note.mod").SummaryZh);
    }

    [Fact]
    public void IsPluginLoadedLooksAtChainloader() {
      Chainloader.PluginInfos["rec.loaded"] = new PluginInfo();
      Assert.True(Harness.IsPluginLoaded("rec.loaded"));
      Assert.False(Harness.IsPluginLoaded("rec.absent"));
    }

    [Fact]
    public void ReasonFollowsUserLanguage() {
      Harness.ReportFailure("lang.mod", "Feature", "中文原因", "English reason");
      var failure = Harness.Failures.Single(f => f.Mod == "lang.mod");
      var saved = CultureInfo.CurrentUICulture;
      try {
        CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
        Assert.Equal("中文原因", failure.Reason);
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        Assert.Equal("English reason", failure.Reason);
      } finally {
        CultureInfo.CurrentUICulture = saved;
      }
    }
  }
}
