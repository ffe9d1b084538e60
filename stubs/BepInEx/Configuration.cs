// 代替 BepInEx 的桩（stand-in for BepInEx.Configuration）：ConfigFile 读写一个真实的 .cfg 文件，
// 只含 CatAPI 用到的成员。文件里已有、还没绑定的键（老版本留下的）也能列出、删除和按类型读取。
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
  /// <summary>一个配置键：section 与 key 都相同即相等。</summary>
  public sealed class ConfigDefinition : IEquatable<ConfigDefinition> {
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// This stub accepts any section and key text; BepInEx's ConfigDefinition throws
    /// ArgumentException for characters such as = or line breaks.
    /// </summary>
    public ConfigDefinition(string section, string key) {
      Section = section;
      Key = key;
    }
    public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
  }

  /// <summary>一个已绑定的条目；改值即写回文件。</summary>
  public sealed class ConfigEntry<T> {
    readonly ConfigFile file;
    readonly ConfigDefinition definition;
    T value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition) {
      this.file = file;
      this.definition = definition;
    }
    public T Value {
      get => value;
      set { this.value = value; file.Write(definition, value); }
    }
  }

  public class ConfigFile {
    readonly string path;
    /// <summary>
    /// Keys exposes this dictionary, so keys that are only in the file are listed too, whereas
    /// BepInEx's Keys lists bound entries only.
    /// </summary>
    readonly Dictionary<ConfigDefinition, string> texts = new Dictionary<ConfigDefinition, string>();   // 文件里的每个键及其文本
    readonly Dictionary<ConfigDefinition, object> entries = new Dictionary<ConfigDefinition, object>(); // 已绑定的 ConfigEntry<T>
    readonly Dictionary<ConfigDefinition, string> descriptions = new Dictionary<ConfigDefinition, string>();

    public ConfigFile(string configPath) {
      path = configPath;
      if (!File.Exists(path)) return;
      var section = "";
      foreach (var raw in File.ReadAllLines(path)) {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
        var eq = line.IndexOf('=');
        if (eq > 0) texts[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
      }
    }

    /// <summary>文件里的全部键，含尚未绑定的。</summary>
    public ICollection<ConfigDefinition> Keys => texts.Keys;

    /// <summary>绑定一个条目：文件里已有可读成 T 的值就用它，否则用默认值。</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      var d = new ConfigDefinition(section, key);
      if (entries.TryGetValue(d, out var bound)) return (ConfigEntry<T>)bound;
      descriptions[d] = description;
      return NewEntry(d, texts.TryGetValue(d, out var text) && TryRead(text, out T v) ? v : defaultValue);
    }

    /// <summary>取一个条目；没绑定过的键在文本能读成 T 时也给出。</summary>
    public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry) {
      // Unlike BepInEx, whose TryGetEntry finds bound entries only, this stub also binds a key
      // that is only in the file when its text reads as T.
      if (entries.TryGetValue(key, out var bound)) entry = bound as ConfigEntry<T>;
      else entry = texts.TryGetValue(key, out var text) && TryRead(text, out T v) ? NewEntry(key, v) : null;
      return entry != null;
    }

    public bool Remove(ConfigDefinition key) {
      entries.Remove(key);
      descriptions.Remove(key);
      if (!texts.Remove(key)) return false;
      Save();
      return true;
    }

    ConfigEntry<T> NewEntry<T>(ConfigDefinition d, T value) {
      var entry = new ConfigEntry<T>(this, d);
      entries[d] = entry;
      entry.Value = value;
      return entry;
    }

    internal void Write<T>(ConfigDefinition d, T value) {
      texts[d] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
      Save();
    }

    static bool TryRead<T>(string text, out T value) {
      try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); return true; }
      catch (Exception) { value = default(T); return false; }
    }

    void Save() {
      var sb = new StringBuilder();
      foreach (var section in texts.GroupBy(p => p.Key.Section)) {
        sb.Append('[').Append(section.Key).AppendLine("]");
        foreach (var p in section) {
          if (descriptions.TryGetValue(p.Key, out var desc) && !string.IsNullOrEmpty(desc)) sb.Append("## ").AppendLine(desc);
          sb.Append(p.Key.Key).Append(" = ").AppendLine(p.Value);
        }
        sb.AppendLine();
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllText(path, sb.ToString());
    }
  }
}
