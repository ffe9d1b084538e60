/*
 * Keeps the compatibility state that mods register and that is later shown to the user. This state
 * covers declared compatible harmony-id pairs, conflict records, conditional advisories and plain
 * notices. Each registration that is accepted calls Changed. ComputeShared combines the Targets
 * filled in during patching with Harmony's live patch info to find originals that several owners
 * patch without a compatibility declaration, and flags them as risky through IsRiskyPair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Mono.Cecil;
using HarmonyLib;

namespace CatAPI {
  public static partial class Harness {
    // ---------- 声明兼容 ----------

    /// <summary>
    /// 声明两个 harmony id 的补丁可以共存（不分先后）：之后这对 id 在同一原版函数上不再算作共享目标。
    /// </summary>
    public static void DeclareCompatible(string harmonyIdA, string harmonyIdB) {
      // PairKey ignores argument order. Adding a pair that is already present changes nothing in
      // the set, but Changed still runs.
      compatible.Add(PairKey(harmonyIdA, harmonyIdB));
      Changed();
    }

    // ---------- 冲突与提示 ----------

    /// <summary>登记一条与其他插件的冲突；同一 mod 对同一 GUID 只记一次。</summary>
    public static void RegisterConflict(string modName, string otherGuid, string otherName = null, string note = null) {
      // A repeated mod-and-GUID pair returns early without calling Changed.
      if (Conflicts.Any(c => c.Mod == modName && c.OtherGuid == otherGuid)) return;
      // When no display name is given, the GUID is shown in its place.
      Conflicts.Add(new ConflictRecord { Mod = modName, OtherGuid = otherGuid, OtherName = otherName ?? otherGuid, Note = note });
      Changed();
    }

    /// <summary>
    /// 登记一条兼容性提示：mod 自己发现和别的 mod 同时装时会出问题，就登记一下，让用户知道。
    /// 登记不会拦截任何行为，只是做个提示。
    ///
    /// <c>whenAllPluginsLoaded</c>：这些 GUID 全部已加载时提示成立（用 Chainloader 精确匹配）；不能为空。
    ///
    /// <c>advisoryId</c>：去重键；不提供时用 <c>reporterModName + "|" + 排序后的 GUID</c>。
    /// 去重键已存在时，这次登记被忽略。
    /// </summary>
    public static void RegisterCompatibilityAdvisory(
        string reporterModName,
        string[] whenAllPluginsLoaded,
        string summaryZh,
        string summaryEn,
        string detailZh = null,
        string detailEn = null,
        string advisoryId = null,
        NoticeLevel level = NoticeLevel.Warning) {
      if (string.IsNullOrEmpty(reporterModName) || whenAllPluginsLoaded == null || whenAllPluginsLoaded.Length == 0) {
        LogWarn("[CatAPI] RegisterCompatibilityAdvisory: reporterModName and whenAllPluginsLoaded are required.");
        return;
      }
      if (string.IsNullOrEmpty(summaryZh) && string.IsNullOrEmpty(summaryEn)) {
        LogWarn("[CatAPI] RegisterCompatibilityAdvisory: summaryZh or summaryEn is required.");
        return;
      }
      var dedupe = advisoryId;
      // Example: reporter "A" with GUIDs {"y","x"} gives the key "A|x,y". The ordinal sort makes
      // the key independent of the order the GUIDs were passed in.
      if (string.IsNullOrEmpty(dedupe))
        dedupe = reporterModName + "|" + string.Join(",",
          whenAllPluginsLoaded.OrderBy(g => g, StringComparer.Ordinal));
      if (Advisories.Any(a => a.DedupeKey == dedupe)) return;
      Advisories.Add(new CompatibilityAdvisory {
        DedupeKey = dedupe,
        ReporterMod = reporterModName,
        Level = level,
        RequiredPluginGuids = whenAllPluginsLoaded.Where(g => !string.IsNullOrEmpty(g)).Distinct().ToArray(),
        SummaryZh = summaryZh ?? summaryEn, SummaryEn = summaryEn ?? summaryZh,
        DetailZh = detailZh, DetailEn = detailEn
      });
      Changed();
    }

    /// <summary>
    /// 通用通知：直接登记一条提示，不设条件、不去重——适用于那种非补丁失误（如提示作者进行修改）。
    /// </summary>
    public static void Report(NoticeLevel level, string modName, string summaryZh, string summaryEn,
                              string detailZh = null, string detailEn = null) {
      if (string.IsNullOrEmpty(modName) || (string.IsNullOrEmpty(summaryZh) && string.IsNullOrEmpty(summaryEn))) {
        LogWarn("[CatAPI] Report: modName and summaryZh or summaryEn are required.");
        return;
      }
      // Unlike advisories, notices are never deduplicated, so each call adds another record.
      Notices.Add(new NoticeRecord { Level = level, Mod = modName,
                                     SummaryZh = summaryZh ?? summaryEn, SummaryEn = summaryEn ?? summaryZh,
                                     DetailZh = detailZh, DetailEn = detailEn });
      Changed();
    }

    internal static bool AllPluginsLoaded(string[] guids) {
      // A null or empty list never counts as satisfied.
      if (guids == null || guids.Length == 0) return false;
      for (var i = 0; i < guids.Length; i++)
        if (!Chainloader.PluginInfos.ContainsKey(guids[i])) return false;
      return true;
    }

    /// <summary>这个 GUID 对应的 BepInEx 插件是否已在本次启动中加载。</summary>
    public static bool IsPluginLoaded(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

    static bool IsCompatible(string a, string b) => compatible.Contains(PairKey(a, b));
    /// <summary>
    /// Example: PairKey("b","a") and PairKey("a","b") both give "a|b".
    /// </summary>
    static string PairKey(string a, string b) => string.CompareOrdinal(a, b) > 0 ? b + "|" + a : a + "|" + b;

    // ---------- 共享目标 ----------

    /// <summary>内部：列出经 CatAPI 打过补丁、又被两个以上未声明兼容的 owner（不含 CatAPI 自己）共享的原版函数</summary>
    internal static List<SharedTarget> ComputeShared() {
      var list = new List<SharedTarget>();
      foreach (var method in Targets) {
        var info = Harmony.GetPatchInfo(method);
        if (info == null) continue;
        // The library's own harmony id is left out of the owner list.
        var owners = OwnersOf(method).Where(o => o != "com.cat.dsp.catapi").ToList();
        var hit = false; var risky = false;
        // Every unordered pair is checked. Example: with owners A, B and C where A and B are
        // compatible, only the pairs A-C and B-C can set hit or risky.
        for (var i = 0; i < owners.Count; i++)
          for (var j = i + 1; j < owners.Count; j++)
            if (!IsCompatible(owners[i], owners[j])) {
              hit = true;
              risky |= IsRiskyPair(info, owners[i], owners[j]);
            }
        // Mod is not set here, and Others lists every owner's display name, including owners
        // declared compatible with one another.
        if (hit) list.Add(new SharedTarget {
          Target = method.DeclaringType?.Name + "." + method.Name,
          Others = owners.Select(DisplayName).OrderBy(x => x).ToList(),
          Risky = risky });
      }
      return list;
    }
  }
}
