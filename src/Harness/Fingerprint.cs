/*
 * Computes a SHA-256 over a text listing of a method's IL, one line per instruction made of the
 * opcode name, a space and the operand's text. Hash builds that text and digests its UTF-8 bytes
 * into 64 uppercase hex digits. Operand renders each operand as stable text, so the same
 * instructions give the same hash in another build.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace CatAPI {
  /// <summary>
  /// 方法体指纹，即 [Guard("…")] 里写的十六进制串。按 Cecil 读出的每条指令的操作码和操作数算；
  /// 操作数按它指的东西记（成员和类型的全名、字符串和常量的值、跳转目标在方法体里的位置），不记元数据令牌，
  /// 所以同样的方法体在重新编译出的 dll 里指纹不变，指令有任何改动指纹就变。
  /// </summary>
  public static class Fingerprint {
    public static string Hash(MethodDefinition method) {
      var sb = new StringBuilder();
      // A method with no body hashes the empty string, so all such methods share one fingerprint.
      if (method.HasBody) {
        var body = method.Body.Instructions;
        foreach (var ins in body) sb.Append(ins.OpCode.Name).Append(' ').Append(Operand(ins.Operand, body)).Append('\n');
      }
      using (var sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
    }

    static string Operand(object operand, Collection<Instruction> body) {
      switch (operand) {
        case null:                  return "";
        // Branch targets are written as their index in the body, so a jump to the fourth
        // instruction gives @3.
        case Instruction target:    return "@" + body.IndexOf(target);
        case Instruction[] targets: return string.Join(",", targets.Select(t => "@" + body.IndexOf(t)));
        case MemberReference member: return member.FullName;                      // 方法、字段、类型
        case CallSite site:         return site.FullName;
        case VariableDefinition v:  return "V" + v.Index;
        case ParameterDefinition p: return "A" + p.Index;
        case string s:              return "\"" + s + "\"";
        case float f:               return BitConverter.DoubleToInt64Bits(f).ToString(CultureInfo.InvariantCulture);  // 按位记，不随运行时的格式化变
        case double d:              return BitConverter.DoubleToInt64Bits(d).ToString(CultureInfo.InvariantCulture);
        case IFormattable n:        return n.ToString(null, CultureInfo.InvariantCulture);
        default:                    return operand.ToString();
      }
    }
  }
}
