/*
 * Holds the record types behind the harness's lists: the notice level, the conflict entries added
 * by RegisterConflict, and compatibility advisories whose text is picked per language through
 * Lang.
 */
namespace CatAPI {
  /// <summary>提示的级别。</summary>
  public enum NoticeLevel { Warning, Error }

  /// <summary>由 RegisterConflict 登记的冲突记录。</summary>
  internal sealed class ConflictRecord {
    public string Mod;
    public string OtherGuid;
    /// <summary>
    /// RegisterConflict fills this with the GUID when no display name is passed.
    /// </summary>
    public string OtherName;
    public string Note;
  }
  /// <summary>由 mod 登记的兼容性提示，指定的插件全部加载时成立。</summary>
  public sealed class CompatibilityAdvisory {
    /// <summary>登记这条提示的 mod。</summary>
    public string ReporterMod { get; internal set; }
    /// <summary>提示的级别。</summary>
    public NoticeLevel Level { get; internal set; }
    /// <summary>这些 GUID 全部已加载时成立，用 Chainloader 精确匹配。</summary>
    public string[] RequiredPluginGuids { get; internal set; }

    /// <summary>简要说明。</summary>
    public string Summary => Lang.En(SummaryEn).ZhCN(SummaryZh);
    /// <summary>详细说明；都没提供时为 null。</summary>
    public string Detail  => string.IsNullOrEmpty(DetailZh) && string.IsNullOrEmpty(DetailEn)
                             ? null : Lang.En(DetailEn ?? SummaryEn).ZhCN(DetailZh ?? SummaryZh);

    /// <summary>
    /// DedupeKey is the key that RegisterCompatibilityAdvisory compares to skip repeats. A null
    /// summary in one language holds the other language's text.
    /// </summary>
    internal string SummaryZh, SummaryEn, DetailZh, DetailEn, DedupeKey;
  }
}
