/*
 * ZhCN reads the current UI culture on each call, so the choice follows later culture changes.
 */
using System.Globalization;

namespace CatAPI {
  /// <summary>双语文本：<c>Lang.En(英文).ZhCN(中文)</c>，用户界面语言是中文时取中文，否则取英文。</summary>
  internal struct Lang {
    readonly string en;
    Lang(string en) => this.en = en;
    public static Lang En(string en) => new Lang(en);
    public string ZhCN(string zh) => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? zh : en;
  }
}
