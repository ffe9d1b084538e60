/*
 * Checks Harness's config schema handling on real temporary .cfg files, rereading each file with a
 * fresh ConfigFile to see what was saved. The tests cover wiping an old file down to the schema
 * version key, an upgrade callback that moves keys into a new section, and pruning keys that are
 * not kept.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace CatAPI.Tests {
  public class ConfigTests {
    static readonly ConfigDefinition Version = new ConfigDefinition(Harness.ConfigSchemaSection, Harness.ConfigSchemaVersionKey);

    static string OldFile(string text) {
      var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cfg");
      File.WriteAllText(path, text);
      return path;
    }

    [Fact]
    public void WipeEmptiesAnOldFileButTheVersion() {
      var path = OldFile("[General]\nSpeed = 3\n");
      // This file has no schema version key; with WipeIfBelow = 1 the test expects Speed to be
      // gone and only the version, set to 2, to be saved.
      Harness.ApplyConfigSchema(new ConfigFile(path), 2, new ConfigSchemaOptions { WipeIfBelow = 1 });
      var reread = new ConfigFile(path);
      Assert.Equal(new[] { Version }, reread.Keys);
      Assert.True(reread.TryGetEntry<int>(Version, out var version));
      Assert.Equal(2, version.Value);
    }

    [Fact]
    public void UpgradeMigratesOldKeys() {
      var path = OldFile("[_ConfigSchema]\nVersion = 1\n\n[Old]\nSpeed = 7\nMode = fast\n");
      var config = new ConfigFile(path);
      var steps = "";
      var context = Harness.ApplyConfigSchema(config, 3, new ConfigSchemaOptions {
        WipeIfBelow = 1,
        Upgrade = c => {
          steps = c.FromVersion + "->" + c.ToVersion;
          Assert.False(c.MigrateKey<int>("Old", "Mode", "New", "Mode"));   // "fast" 读不成 int
          Assert.True(c.MigrateKey<int>("Old", "Speed", "New", "Speed"));
          c.Remove("Old", "Mode");
        }
      });
      // The test expects ApplyTransferred to hand the migrated 7 to the New.Speed entry bound with
      // default 1, as the reread file shows.
      context.ApplyTransferred("New", "Speed", config.Bind("New", "Speed", 1, "speed"));
      // The callback is expected to see the file's version 1 and the target version 3.
      Assert.Equal("1->3", steps);

      var reread = new ConfigFile(path);
      Assert.Equal(7, reread.Bind("New", "Speed", 1, "speed").Value);
      Assert.Equal(3, reread.Bind(Harness.ConfigSchemaSection, Harness.ConfigSchemaVersionKey, 0, "").Value);
      Assert.False(reread.TryGetEntry<string>(new ConfigDefinition("Old", "Speed"), out _));
      Assert.False(reread.TryGetEntry<string>(new ConfigDefinition("Old", "Mode"), out _));
    }

    [Fact]
    public void PruneDropsKeysNotRetained() {
      var path = OldFile("[A]\nKeep = 1\nDrop = 2\n");
      var config = new ConfigFile(path);
      Harness.PruneConfigKeys(config, new ConfigDefinition("A", "Keep"));
      Assert.Equal(new[] { new ConfigDefinition("A", "Keep") }, new ConfigFile(path).Keys);
    }
  }
}
