using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil;

namespace CatAPI {
  // ================= 配置文件 schema 版本 =================

  /// <summary>
  /// 迁移回调的工具包：在升级回调里用来删掉或搬运老键。
  /// </summary>
  public sealed class ConfigMigrationContext {
    internal ConfigFile Config;
    internal int FromVersion;
    internal int ToVersion;

    // 暂存暂时还没绑定的老条目（跨 section 迁移用）。键是 (新 section, 新 key)
    internal readonly Dictionary<(string, string), object> Transferred = new Dictionary<(string, string), object>();

    /// <summary>把形状变了的老键直接删掉（老文件里可能是任意类型，不碰值）。</summary>
    public void Remove(string section, string key) {
      Config.Remove(new ConfigDefinition(section, key));
    }

    /// <summary>
    /// 把类型匹配的老值暂存到 <paramref name="toSection"/> / <paramref name="toKey"/> 名下，再删掉老键。
    /// 读不到该类型的老条目时返回 false，由调用方给个类型默认值。
    /// </summary>
    public bool MigrateKey<T>(string fromSection, string fromKey, string toSection, string toKey) {
      var oldDefinition = new ConfigDefinition(fromSection, fromKey);

      if (!Config.TryGetEntry<T>(oldDefinition, out var old)) return false;
      Transferred[(toSection, toKey)] = old.Value;

      Config.Remove(oldDefinition);
      return true;
    }

    /// <summary>
    /// 把 <see cref="MigrateKey{T}"/> 暂存下来的老值应用到新绑定的 <paramref name="entry"/> 上（类型对不上时不动）。
    /// </summary>
    public void ApplyTransferred<T>(string section, string key, ConfigEntry<T> entry) {
      if (Transferred.TryGetValue((section, key), out var v) && v is T t) entry.Value = t;
    }
  }

  /// <summary>配置文件版本控制。</summary>
  public sealed class ConfigSchemaOptions {
    /// <summary>
    /// 旧版清场的门槛：磁盘上的数据版本低于它时清空文件（只保留版本条目）。
    /// </summary>
    public int? WipeIfBelow;

    /// <summary>
    /// 升级回调：只有在 <c>磁盘版本 &lt; 当前版本</c>、且没被清掉时才会被调用。
    /// </summary>
    public Action<ConfigMigrationContext> Upgrade;
  }

  public static partial class Harness {
    // ---------- 配置文件版本控制 ----------

    /// <summary>schemaVersion 这个内置条目所在的 section 和键。</summary>
    public const string ConfigSchemaSection = "_ConfigSchema";
    public const string ConfigSchemaVersionKey = "Version";
    static string SchemaVersionDesc => Lang.En("Config file format version managed by CatAPI.ApplyConfigSchema. Do not edit unless you know what you are doing.")
                                       .ZhCN("由 CatAPI.ApplyConfigSchema 维护的配置格式版本，不懂请勿手改。");

    /// <summary>
    /// 维护配置文件格式版本（同一份文件被多个 mod 共享的场景）。先按需清空或执行升级回调，再把版本条目写成当前版本。
    /// 通常在你的其它 Bind 语句之前调用。
    ///
    /// 返回值：执行了升级回调时为传给它的上下文，否则为 null。
    /// </summary>
    public static ConfigMigrationContext ApplyConfigSchema(ConfigFile config, int currentVersion, ConfigSchemaOptions options) {
      if (config == null)                throw new ArgumentNullException(nameof(config));
      if (currentVersion < 1)            throw new ArgumentOutOfRangeException(nameof(currentVersion));

      var entry    = config.Bind(ConfigSchemaSection, ConfigSchemaVersionKey, 0, SchemaVersionDesc);
      var onDisk   = entry.Value;
      ConfigMigrationContext ctx = null;

      if (options != null && options.WipeIfBelow is int floor && onDisk < floor) {            // 旧版清空
        WipeConfigExceptSchemaVersion(config);
        onDisk = 0;
      } else if (options != null && options.Upgrade != null && onDisk < currentVersion) {    // 版本升级
        ctx = new ConfigMigrationContext { Config = config, FromVersion = onDisk, ToVersion = currentVersion };
        options.Upgrade(ctx);
      }

      if (onDisk != currentVersion) entry.Value = currentVersion;
      return ctx;
    }

    // 清空整个文件，但保留 schemaVersion 这一项
    static void WipeConfigExceptSchemaVersion(ConfigFile config) {
      foreach (var d in config.Keys.ToList())
        if (!(d.Section == ConfigSchemaSection && d.Key == ConfigSchemaVersionKey))
          config.Remove(d);
    }

    /// <summary>绑定完成后把没有保留下来的键从文件中删掉。</summary>
    public static void PruneConfigKeys(ConfigFile config, IEnumerable<ConfigDefinition> retain) {
      if (config == null)  throw new ArgumentNullException(nameof(config));
      if (retain == null)  throw new ArgumentNullException(nameof(retain));
      var keep = new HashSet<ConfigDefinition>(retain);
      foreach (var d in config.Keys.ToList())
        if (!keep.Contains(d)) config.Remove(d);
    }

    public static void PruneConfigKeys(ConfigFile config, params ConfigDefinition[] retain) =>
      PruneConfigKeys(config, (IEnumerable<ConfigDefinition>)retain);

    // ---------- 状态 ----------

    /// <summary>库的状态变了 +1</summary>
    static void Changed() {
      ChangeCount++; LastChangeUtc = DateTime.UtcNow;
    }

    internal static int ChangeCount { get; private set; }
    internal static DateTime LastChangeUtc { get; private set; } = DateTime.UtcNow;
    internal static readonly List<PatchFailure>       Failures  = new List<PatchFailure>();
    internal static readonly List<ConflictRecord>     Conflicts = new List<ConflictRecord>();
    internal static readonly List<NoticeRecord>       Notices   = new List<NoticeRecord>();
    internal static readonly List<CompatibilityAdvisory> Advisories = new List<CompatibilityAdvisory>();
    internal static readonly List<MethodBase>         Targets   = new List<MethodBase>();
    internal static readonly Dictionary<string, string> ModNames = new Dictionary<string, string>();   // harmonyId → 显示名

    /// <summary>日志输出口。</summary>
    internal static Action<string> LogWarn = _ => { };
    internal static Action<string> LogInfo = _ => { };

    // 已声明兼容的 harmony id 对
    static readonly HashSet<string> compatible = new HashSet<string>();

    // 已读过的程序集：按路径缓存，同一个 dll 的多条补丁共用一个
    static readonly Dictionary<string, ModuleDefinition> modules = new Dictionary<string, ModuleDefinition>();

    /// <summary>
    /// mod 登记自己的一条失败（跳过了某条补丁、功能会缺一块）。
    /// </summary>
    public static void ReportFailure(string modName, string what, string reasonZh, string reasonEn) {
      Failures.Add(new PatchFailure { Mod = modName, Patch = what, Target = "-", ReasonZh = reasonZh, ReasonEn = reasonEn });
      Changed();
    }
  }

  /// <summary>标注目标方法的指纹：指纹对不上时整条补丁跳过。</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class GuardAttribute : Attribute {
    public string Hash { get; }
    public GuardAttribute(string hash) => Hash = hash;
  }

  /// <summary>通用提示条目，由 Report 登记。</summary>
  internal sealed class NoticeRecord {
    public NoticeLevel Level;
    public string Mod, SummaryZh, SummaryEn, DetailZh, DetailEn;
    public string Summary => Lang.En(SummaryEn).ZhCN(SummaryZh);
    public string Detail  => string.IsNullOrEmpty(DetailZh) && string.IsNullOrEmpty(DetailEn)
                             ? null : Lang.En(DetailEn ?? SummaryEn).ZhCN(DetailZh ?? SummaryZh);
  }

  public sealed class PatchFailure {
    public string Mod { get; internal set; }
    public string Patch { get; internal set; }       // 哪条补丁（Class.method）
    public string Target { get; internal set; }      // 它要打哪个原版函数
    public NoticeLevel Level => NoticeLevel.Error;
    internal string ReasonZh, ReasonEn;
    public string Reason => Lang.En(ReasonEn).ZhCN(ReasonZh);
  }

  /// <summary>被多个 mod 的补丁共同命中的原版函数</summary>
  public sealed class SharedTarget {
    public string Mod { get; internal set; }
    public string Target { get; internal set; }                    // Class.method
    public List<string> Others { get; internal set; }        // 其他 mod 的显示名
    /// <summary>至少有一对补丁里带 Transpiler、一方前缀可跳过原方法而另一方也有前缀，或双方都带 Finalizer</summary>
    public bool Risky { get; internal set; }
  }

  public sealed class PatchOptions {
    public string ModName;
    public Func<PatchFailure, bool> OnFailure;
    public Func<SharedTarget, bool> OnShared;
  }
}
