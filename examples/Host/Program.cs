// 示例宿主：代替游戏和 BepInEx 的加载器（stand-in for the game and BepInEx's chainloader），只做它们对插件做的事。
// 用法：Host [FOLDER]。加载 CatAPI 的插件和 FOLDER（当作 BepInEx 的 plugins 目录）里每个带 [BepInPlugin] 类的 dll，
// 逐个创建并调用 Awake，再对全部调用 Start，之后跑几帧 Update。不给 FOLDER 时加载旁边构建的示例 mod。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

// With no argument, the folder comes from the assembly metadata key ExampleModFolder, and First
// throws if that key is absent.
var folder = args.Length > 0 ? Path.GetFullPath(args[0])
           : Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ExampleModFolder").Value;
Paths.ManagedPath = folder;   // 游戏代码的桩 dll 和 mod 放在一起

// 宿主自己带的 dll（CatAPI、BepInEx、0Harmony……）即使 FOLDER 里也有，也只用宿主的那份
var assemblies = new List<Assembly> { typeof(CatAPI.Harness).Assembly };
// Sorted by path, so load order, and with it Awake order, is the same on every run.
foreach (var dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
  if (!File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(dll)))) assemblies.Add(Assembly.LoadFrom(dll));

var plugins = new List<BaseUnityPlugin>();
foreach (var type in assemblies.SelectMany(a => a.GetTypes())) {
  var meta = type.GetCustomAttribute<BepInPlugin>();
  if (meta == null) continue;
  var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
  // The plugin is entered in PluginInfos before its Awake, so IsPluginLoaded already sees it
  // there.
  Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin };
  plugins.Add(plugin);
  Call(plugin, "Awake");
}
// Start runs only after every plugin's Awake, because CatAPI's first report depends on all
// registrations being made.
foreach (var plugin in plugins) Call(plugin, "Start");
for (var frame = 0; frame < 3; frame++)
  foreach (var plugin in plugins) Call(plugin, "Update");

// 像 Unity 那样按名字调用插件的消息方法（可以是私有的，可以没有）
static void Call(BaseUnityPlugin plugin, string message)
  => plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
