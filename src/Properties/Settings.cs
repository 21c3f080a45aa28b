using System;
using System.Configuration;
using System.Linq;

namespace windows_webview.Properties
{
    /// <summary>
    /// ユーザー設定。宣言済みの json / TopUrl のほか、ページが選ぶキー（type_key）を
    /// 初めて書き込まれた時に値の型で追加し、Save で保存する。
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string json
        {
            get { return (string)this["json"]; }
            set { this["json"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://www.meltara.jp/webview/setting.html")]
        public string TopUrl
        {
            get { return (string)this["TopUrl"]; }
            set { this["TopUrl"] = value; }
        }

        public override object this[string propertyName]
        {
            get
            {
                // 未宣言のキーは保存済みの値を文字列として読む（無ければ null）
                if (Properties[propertyName] == null)
                {
                    AddProperty(propertyName, typeof(string));
                }
                var value = base[propertyName];
                // 追加したキーの空の値（Mono は値の無いキーも空で書き出す）は、書き込まれていない値
                return value is string text && text.Length == 0 && Properties[propertyName].DefaultValue == null ? null : value;
            }
            set
            {
                // 未宣言のキー（または型の違う値）は値の型で追加する
                var property = Properties[propertyName];
                if (property == null || (value != null && !property.PropertyType.IsInstanceOfType(value)))
                {
                    AddProperty(propertyName, value?.GetType() ?? typeof(string));
                }
                base[propertyName] = value;
            }
        }

        /// <summary>
        /// 全ての値を既定値に戻す（ページが追加したキーは空の値）
        /// </summary>
        public new void Reset()
        {
            foreach (SettingsPropertyValue value in PropertyValues)
            {
                value.PropertyValue = new SettingsPropertyValue(value.Property).PropertyValue ?? "";
            }
        }

        public override void Save()
        {
            foreach (SettingsPropertyValue value in PropertyValues)
            {
                // 既定値のままの値も値として書く（Mono は既定値を空で書き出すため）
                if (value.UsingDefaultValue) value.PropertyValue = value.PropertyValue;
            }
            base.Save();
        }

        protected override void OnSettingsLoaded(object sender, SettingsLoadedEventArgs e)
        {
            // 保存ファイルにだけあるキー（前回ページが書いたもの）も文字列として読み込む
            foreach (var name in PropertyValues.Cast<SettingsPropertyValue>().Select(v => v.Name).Where(n => Properties[n] == null).ToList())
            {
                AddProperty(name, typeof(string));
            }
            base.OnSettingsLoaded(sender, e);
        }

        private void AddProperty(string name, Type type)
        {
            var attributes = new SettingsAttributeDictionary();
            attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            var property = new SettingsProperty(name, type, Properties["json"].Provider, false, null,
                SettingsSerializeAs.String, attributes, false, false);
            Properties.Remove(name);
            Properties.Add(property);
            // 保存済みの値をこの型で読み直す
            var loaded = property.Provider.GetPropertyValues(Context, new SettingsPropertyCollection { property })[name];
            PropertyValues.Remove(name);
            PropertyValues.Add(loaded);
        }
    }
}
