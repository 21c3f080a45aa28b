using System.Configuration;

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
                return base[propertyName];
            }
            set
            {
                if (Properties[propertyName] == null)
                {
                    AddProperty(propertyName, value?.GetType() ?? typeof(string));
                }
                base[propertyName] = value;
            }
        }

        private void AddProperty(string name, System.Type type)
        {
            var attributes = new SettingsAttributeDictionary();
            attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            var property = new SettingsProperty(name, type, Providers["LocalFileSettingsProvider"], false, null,
                SettingsSerializeAs.String, attributes, false, false);
            Properties.Add(property);
        }
    }
}
