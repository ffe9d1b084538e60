// 代替 BepInEx 的桩（stand-in for BepInEx）：插件基类、插件元数据、已加载插件表、日志源和游戏目录，
// 只含 CatAPI 和示例宿主用到的成员。由示例宿主（examples/Host）扮演 BepInEx 的加载器来填写。
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx {
  public static class Paths {
    /// <summary>游戏的 Managed 目录（原版 dll 所在处），由宿主设置。</summary>
    public static string ManagedPath { get; set; }
  }

  /// <summary>插件元数据。</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    /// <summary>
    /// This stub drops Version; BepInEx's BepInPlugin keeps it as a Version property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) {
      this.GUID = GUID;
      this.Name = Name;
    }
  }

  /// <summary>一个已加载的插件。</summary>
  public sealed class PluginInfo {
    public BaseUnityPlugin Instance;
  }

  /// <summary>插件基类；Awake、Start、Update 由宿主按名字调用。</summary>
  public abstract class BaseUnityPlugin {
    protected ManualLogSource Logger { get; }
    protected BaseUnityPlugin() {
      Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    /// <summary>本次启动已加载的插件，按 GUID。</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
  }
}

namespace BepInEx.Logging {
  /// <summary>日志源：每行连同级别写到控制台。</summary>
  public sealed class ManualLogSource {
    readonly string source;
    public ManualLogSource(string sourceName) => source = sourceName;
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    /// <summary>
    /// This stub prints to the console; BepInEx passes log events to its registered listeners
    /// instead.
    /// </summary>
    void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source.PadLeft(10) + "] " + data);
  }
}
