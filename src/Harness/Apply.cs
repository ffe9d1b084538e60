/*
 * Applies Harmony patches on behalf of mods and records the outcome of each one instead of letting
 * a failure stop the rest. PatchAll scans a patch class and hands each attributed method to
 * PatchOne. PatchOne resolves the target, optionally checks a [Guard] fingerprint taken from the
 * game dll on disk through Cecil, asks the caller about targets other mods already patch, and then
 * patches. Failures go through Fail into the shared Failures list, and successes go into Targets,
 * which ComputeShared reads later. Cecil modules stay cached in modules until ReleaseCache
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Mono.Cecil;
using HarmonyLib;
using BepInEx.Configuration;

namespace CatAPI {
  public static partial class Harness {
    /// <summary>
    /// 打一组补丁，补丁函数只能是四种：<c>[HarmonyPrefix]/Prefix</c>、<c>[HarmonyPostfix]/Postfix</c>、
    /// <c>[HarmonyTranspiler]/Transpiler</c>、<c>[HarmonyFinalizer]/Finalizer</c>，目标方法
    /// 由 [HarmonyPatch] 之类指定。
    /// </summary>
    public static void PatchAll(Harmony harmony, Type patchClass, PatchOptions options = null) {
      // With no options or a null ModName, the harmony id itself becomes the display name.
      var modName = options?.ModName ?? harmony.Id;
      // Registered before any patch runs, so DisplayName can resolve this id in messages and in
      // ComputeShared. Calling again with the same id overwrites the earlier name.
      ModNames[harmony.Id] = modName;
      Changed();

      // A null result becomes an empty list so that PatchOne can concatenate it without a null
      // check.
      var classAttrs = HarmonyMethodExtensions.GetFromType(patchClass) ?? new List<HarmonyMethod>();
      // Only static methods declared directly on this class are scanned. Inherited static methods
      // and instance methods are never patches here.
      foreach (var method in patchClass.GetMethods(BindingFlags.Static | BindingFlags.Public |
                                                   BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
        var attrs = HarmonyMethodExtensions.GetFromMethod(method);
        if (attrs == null || attrs.Count == 0) continue;          // 不是补丁
        // Each method is handled on its own, so one failing patch never stops the ones after it.
        PatchOne(harmony, modName, options, patchClass, method, classAttrs, attrs);
      }
      // PatchOne and Fail do not call Changed, so this second bump is what makes the counter and
      // timestamp cover the failures and targets added during the loop.
      Changed();
    }

    // 真正的单条补丁：过 [Guard] → 判归属 → 打 → 记账。任何一步失败都只跳过这一条
    static void PatchOne(Harmony harmony, string modName, PatchOptions options,
                         Type patchClass, MethodInfo patch,
                         List<HarmonyMethod> classAttrs, List<HarmonyMethod> methodAttrs) {
      var what = patchClass.Name + "." + patch.Name;
      // Stays "?" when an exception is thrown before the target resolves, so the catch-all failure
      // still has something to show.
      var target = "?";
      try {
        // Class attributes come first and method attributes after them, so when both set the same
        // field, the method-level value is the one merged in last.
        var merged = HarmonyMethod.Merge(classAttrs.Concat(methodAttrs).ToList());
        // Returns null when no declaring type or name was given, or when the lookup finds nothing.
        // That case is reported as a missing target.
        var src = ResolveTarget(merged);
        if (src == null) { Fail(options, modName, what, target, "找不到目标方法（可能被改名或签名变化）", "Target method not found (renamed or signature changed)"); return; }
        // If DeclaringType is null, the short name starts with "." because the null concatenates
        // as empty.
        target = src.DeclaringType?.Name + "." + src.Name;   // 提示里用短名

        var guard = patch.GetCustomAttributes(typeof(GuardAttribute), false).FirstOrDefault() as GuardAttribute;
        // A missing [Guard] is only a warning, and the patch is still applied.
        if (guard == null) LogWarn("[CatAPI] [" + modName + "] " + Lang.En(what + " has no [Guard]; applied without verification").ZhCN(what + " 没有 [Guard]，不做校验直接应用"));
        else {
          // The hash comes from the dll file on disk, not from the method as currently loaded, so
          // patches applied earlier by other mods do not change it.
          var actual = ComputeHash(src, out var err);
          if (actual == null)                                      { Fail(options, modName, what, target, "无法计算目标方法指纹：" + err, "Cannot compute target fingerprint: " + err); return; }
          // The comparison ignores case, so a Guard of "ABCD" matches a computed "abcd".
          if (!string.Equals(actual, guard.Hash, StringComparison.OrdinalIgnoreCase)) { Fail(options, modName, what, target, "目标方法与原版不一致（期望 " + guard.Hash + "，当前 " + actual + "），已跳过", "Target differs from vanilla (expected " + guard.Hash + ", got " + actual + "); skipped"); return; }
        }

        // Owners are read before this patch is applied. The list leaves out this harmony id and
        // any id declared compatible with it.
        var others = OwnersOf(src).Where(o => o != harmony.Id && !IsCompatible(o, harmony.Id)).ToList();
        // Without an OnShared callback, a shared target is not reported here and patching goes
        // ahead.
        if (others.Count > 0 && options?.OnShared != null) {
          var s = new SharedTarget { Mod = modName, Target = target, Others = others.Select(DisplayName).ToList() };
          // If the callback throws, go stays true and the patch is applied.
          var go = true; try { go = options.OnShared(s); } catch (Exception e) { LogWarn("[CatAPI] OnShared: " + e.Message); }
          if (!go) { LogInfo("[CatAPI] [" + modName + "] " + Lang.En(what + " skipped by caller because the target is already patched by another mod").ZhCN(what + " 因目标已被其他 mod 修改而按调用方要求跳过")); return; }
        }

        var hm = new HarmonyMethod(patch);
        // Kind checks the Harmony attributes first and only then the method-name convention.
        switch (Kind(patch)) {
          case "prefix":    harmony.Patch(src, prefix:    hm); break;
          case "postfix":   harmony.Patch(src, postfix:   hm); break;
          case "transpiler":harmony.Patch(src, transpiler: hm); break;
          case "finalizer": harmony.Patch(src, finalizer: hm); break;
          default:          Fail(options, modName, what, target, "无法判断补丁类型（请加 [HarmonyPrefix] 等特性）", "Cannot tell patch kind (add [HarmonyPrefix] etc.)"); return;
        }
        // Only patches that were applied get here, and each target method is stored once.
        // ComputeShared iterates this list.
        if (!Targets.Contains(src)) Targets.Add(src);
      } catch (Exception e) {
        // Any exception, including one thrown by harmony.Patch, becomes a failure carrying the
        // exception type name and message in both languages.
        Fail(options, modName, what, target, e.GetType().Name + ": " + e.Message, e.GetType().Name + ": " + e.Message);
      }
    }

    // 失败提示：存一条供展示；调用方的 OnFailure 返回 false 时不计入列表，日志照打
    static void Fail(PatchOptions options, string mod, string patch, string target, string zh, string en) {
      var f = new PatchFailure { Mod = mod, Patch = patch, Target = target, ReasonZh = zh, ReasonEn = en };
      var surfaced = true;
      // A callback that throws leaves surfaced true, so the failure is still listed.
      if (options?.OnFailure != null) { try { surfaced = options.OnFailure(f); } catch (Exception e) { LogWarn("[CatAPI] OnFailure: " + e.Message); } }
      // When OnFailure returns false, the failure is left out of the list but the warning below is
      // still logged.
      if (surfaced) Failures.Add(f);
      LogWarn("[CatAPI] [" + mod + "] " + Lang.En("patch not applied ").ZhCN("patch 未应用 ") + patch + " -> " + target + ": " + f.Reason);
    }

    /// <summary>这个原版函数上挂了哪些 mod 的补丁</summary>
    internal static List<string> OwnersOf(MethodBase method) {
      var info = Harmony.GetPatchInfo(method);
      // Harmony returns null for a method that was never patched, and that becomes an empty owner
      // list.
      if (info == null) return new List<string>();
      // Distinct makes an owner with both a prefix and a postfix on the method count once.
      return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                 .Select(p => p.owner).Distinct().ToList();
    }

    /// <summary>把 harmony id 换成人读的名字（给了就用注册的，没给就退回 id）</summary>
    internal static string DisplayName(string harmonyId)
      => ModNames.TryGetValue(harmonyId, out var n) ? n : harmonyId;

    // ---------- 风险判断 ----------

    /// <summary>任一方带 Transpiler、一方前缀能跳过原方法（返回 bool）而另一方也有前缀、或双方都带 Finalizer，才算有风险</summary>
    static bool IsRiskyPair(Patches info, string a, string b) {
      bool Has(IEnumerable<Patch> list, string o) => list.Any(p => p.owner == o);
      // A prefix returning bool can return false to skip the original method. Example: if a has a
      // bool prefix and b has any prefix, the pair is risky. If b has only a postfix, this check
      // alone does not make it risky.
      bool Skips(string o) => info.Prefixes.Any(p => p.owner == o && p.PatchMethod != null && p.PatchMethod.ReturnType == typeof(bool));
      var hasT = Has(info.Transpilers, a) || Has(info.Transpilers, b);
      var skipPair = (Skips(a) && Has(info.Prefixes, b)) || (Skips(b) && Has(info.Prefixes, a));
      var bothFinal = Has(info.Finalizers, a) && Has(info.Finalizers, b);
      return hasT || skipPair || bothFinal;
    }

    /// <summary>把一个补丁方法的目标解析成真正的 MethodBase</summary>
    static MethodBase ResolveTarget(HarmonyMethod m) {
      var t = m.declaringType;
      // Without a declaring type there is nothing to look in, and the caller reports a missing
      // target.
      if (t == null) return null;
      switch (m.methodType) {
        // DeclaredProperty only finds properties declared on t itself, so a property inherited
        // from a base class does not resolve. The true argument also returns a non-public
        // accessor.
        case MethodType.Getter:      return AccessTools.DeclaredProperty(t, m.methodName)?.GetGetMethod(true);
        case MethodType.Setter:      return AccessTools.DeclaredProperty(t, m.methodName)?.GetSetMethod(true);
        case MethodType.Constructor: return AccessTools.DeclaredConstructor(t, m.argumentTypes);
        // TypeInitializer is null when the type has no static constructor.
        case MethodType.StaticConstructor: return t.TypeInitializer;
        // This branch covers every other method type, including the normal one, and a missing
        // method name gives null.
        default:                     return m.methodName != null
                                       ? AccessTools.DeclaredMethod(t, m.methodName, m.argumentTypes) : null;
      }
    }

    /// <summary>
    /// When several patch attributes are present, the first one in this order wins. A method with
    /// none of them falls back to its name.
    /// </summary>
    static string Kind(MethodInfo m) {
      if (m.IsDefined(typeof(HarmonyPrefix), false))    return "prefix";
      if (m.IsDefined(typeof(HarmonyPostfix), false))   return "postfix";
      if (m.IsDefined(typeof(HarmonyTranspiler), false))return "transpiler";
      if (m.IsDefined(typeof(HarmonyFinalizer), false)) return "finalizer";
      switch (m.Name) {                                  // 按方法名约定的也认
        case "Prefix": return "prefix"; case "Postfix": return "postfix";
        case "Transpiler": return "transpiler"; case "Finalizer": return "finalizer";
      }
      return null;
    }

    // ---------- 指纹 ----------

    // 从原版 dll 字节码算指纹；dll 找不到 / 格式不对时给出说明。读过的模块进缓存
    static string ComputeHash(MethodBase method, out string error) {
      error = null;
      try {
        var path = DllPathOf(method);
        // Modules are cached by file path, so several patches against the same dll read it only
        // once.
        if (!modules.TryGetValue(path, out var module)) {
          // Cecil reads from an in-memory copy of the bytes, so the module does not keep the file
          // open.
          module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)));
          modules[path] = module;
        }
        // This uses the runtime metadata token of the method as a first guess at the matching
        // Cecil definition.
        var def = module.LookupToken(method.MetadataToken) as MethodDefinition;
        // 元数据令牌不保证两个程序集一一对应的索引序一致，所以还要拿签名对一下；
        // 对不上再退回按签名从类型里找
        if (def == null || !SameMethod(def, method)) def = FindBySignature(module, method);
        if (def == null)                             { error = "dll 中找不到对应方法 / method not found in dll"; return null; }
        // This string is what PatchOne compares against Guard.Hash.
        return Fingerprint.Hash(def);
      } catch (Exception e) {
        // Every exception, including the FileNotFoundException from DllPathOf, becomes the error
        // text, and PatchOne turns a null result into a failure.
        error = e.Message; return null;
      }
    }

    // 原版 dll 的磁盘路径：先用模块自己报的，报不出再到 Managed 目录按程序集名找；都找不到就抛异常
    static string DllPathOf(MethodBase method) {
      var path = method.Module.FullyQualifiedName;                       // 动态模块会返回 "<In-Memory module>"
      if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
      // The assembly's simple name becomes the file name, so an assembly named Foo is looked for
      // as Foo.dll.
      var asm = (method.DeclaringType ?? method.Module.GetType()).Assembly.GetName().Name;
      // Paths.ManagedPath is the game's Managed folder as BepInEx reports it.
      var guess = Path.Combine(Paths.ManagedPath, asm + ".dll");
      if (File.Exists(guess)) return guess;
      throw new FileNotFoundException("找不到原始 dll / original dll not found: " + asm + ".dll");
    }

    /// <summary>
    /// Example: a reflection name of "Outer+Inner" becomes "Outer/Inner", which is what Cecil's
    /// GetType expects.
    /// </summary>
    static string CecilTypeName(Type t) => t.FullName?.Replace('+', '/');  // 嵌套类型 Cecil 用 /

    /// <summary>
    /// Only the name, the declaring type and the parameter count are compared, not the parameter
    /// types.
    /// </summary>
    static bool SameMethod(MethodDefinition def, MethodBase method)
      => def.Name == method.Name
      && def.DeclaringType.FullName == CecilTypeName(method.DeclaringType)
      && def.Parameters.Count == method.GetParameters().Length;

    // 按声明类型 + 方法名 + 参数个数 + 是否静态从模块里找；重载多时再按参数类型筛
    static MethodDefinition FindBySignature(ModuleDefinition module, MethodBase method) {
      // A method with no declaring type cannot be located this way.
      var type = method.DeclaringType == null ? null : module.GetType(CecilTypeName(method.DeclaringType));
      if (type == null) return null;
      var ps = method.GetParameters();
      var cands = type.Methods.Where(m => m.Name == method.Name
                                       && m.Parameters.Count == ps.Length
                                       && m.IsStatic == method.IsStatic).ToList();
      if (cands.Count > 1) {                                      // 同名同形的重载按参数类型再筛一遍
        cands = cands.Where(m => Enumerable.Range(0, ps.Length)
                                    .All(i => m.Parameters[i].ParameterType.FullName.Replace('/', '+').TrimEnd('&')
                                           == (ps[i].ParameterType.FullName ?? "").TrimEnd('&'))).ToList();
      }
      // Both zero candidates and several remaining candidates give null, which ComputeHash reports
      // as method not found.
      return cands.Count == 1 ? cands[0] : null;   // 仍有歧义就放弃
    }

    // 释放已读的模块缓存
    internal static void ReleaseCache() {
      // Each cached module is disposed, and the next ComputeHash reads the dll again.
      foreach (var m in modules.Values) m.Dispose();
      modules.Clear();
    }
  }
}
