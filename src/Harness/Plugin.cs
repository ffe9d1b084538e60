/*
 * Reports to the BepInEx log what mods registered with Harness. Awake routes Harness's warning and
 * info output into this plugin's logger. Start writes the first report, and Update rewrites it
 * whenever Harness.ChangeCount differs from the count saved at the last report. Each report lists
 * failures, conflicts whose other plugin is loaded, notices, advisories whose required plugins are
 * all loaded, and targets that several mods patch, as warnings when marked risky.
 */
using System.Linq;
using BepInEx;

namespace CatAPI {
  /// <summary>
  /// CatAPI 自己的 BepInEx 插件：把 Harness 的日志接到 BepInEx 的日志上；所有插件加载完后，
  /// 用用户的语言把各 mod 登记的内容告诉玩家，之后状态一变就再报一次。
  /// </summary>
  [BepInPlugin("com.cat.dsp.catapi", "CatAPI", "1.0.0")]
  public sealed class CatAPIPlugin : BaseUnityPlugin {
    int reportedChangeCount;

    void Awake() {
      Harness.LogWarn = Logger.LogWarning;
      Harness.LogInfo = Logger.LogInfo;
    }

    // 在所有插件的 Awake 之后调用：这时各 mod 的登记都已做完
    void Start() => WriteReport();

    void Update() {
      if (Harness.ChangeCount != reportedChangeCount) WriteReport();
    }

    void WriteReport() {
      // The count is saved before logging, so a change made while the report is being written is
      // picked up by the next Update.
      reportedChangeCount = Harness.ChangeCount;
      var at = Harness.LastChangeUtc.ToString("HH:mm:ss");
      Logger.LogInfo(Lang.En("Report of what mods registered (last change " + at + " UTC):").ZhCN("各 mod 登记的内容（最后变化于 UTC " + at + "）："));
      foreach (var f in Harness.Failures)
        Log(f.Level, "[" + f.Mod + "] " + f.Patch + " -> " + f.Target + ": " + f.Reason);
      foreach (var c in Harness.Conflicts.Where(c => Harness.IsPluginLoaded(c.OtherGuid)))
        Logger.LogWarning("[" + c.Mod + "] " + Lang.En("conflicts with ").ZhCN("与此插件冲突：") + c.OtherName + (string.IsNullOrEmpty(c.Note) ? "" : ": " + c.Note));
      foreach (var n in Harness.Notices)
        Log(n.Level, "[" + n.Mod + "] " + n.Summary + (n.Detail == null ? "" : ": " + n.Detail));
      foreach (var a in Harness.Advisories.Where(a => Harness.AllPluginsLoaded(a.RequiredPluginGuids)))
        Log(a.Level, "[" + a.ReporterMod + "] " + a.Summary + (a.Detail == null ? "" : ": " + a.Detail));
      foreach (var s in Harness.ComputeShared()) {
        var line = s.Target + Lang.En(" is patched by several mods: ").ZhCN(" 同时被多个 mod 修改：") + string.Join(", ", s.Others);
        if (s.Risky) Logger.LogWarning(line + Lang.En(" (risky: the patches may interfere)").ZhCN("（有风险：补丁可能互相干扰）"));
        else Logger.LogInfo(line);
      }
      Harness.ReleaseCache();
    }

    void Log(NoticeLevel level, string line) {
      // Any level other than Error is logged as a warning.
      if (level == NoticeLevel.Error) Logger.LogError(line);
      else Logger.LogWarning(line);
    }
  }
}
