namespace ThiepGenerator.Properties
{
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string LayerStateJson
        {
            get => (string)this[nameof(LayerStateJson)];
            set => this[nameof(LayerStateJson)] = value;
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("https://api.cardservice.example/")]
        public string ApiUrl => (string)this[nameof(ApiUrl)];
    }
}
