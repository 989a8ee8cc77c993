/*
 * The user's settings: the API keys and their limits, the export columns, the proxy and the
 * address of the maps web services. Lists start empty and the export columns start as
 * LocalSettings.DefaultFields; the columns are stored in binary form, as XML can't hold a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using GoogleParser.Models;

namespace GoogleParser.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string Token { get => (string)this[nameof(Token)]; set => this[nameof(Token)] = value; }

        [UserScopedSetting]
        public List<string> UnverifiedTokens { get => Get(nameof(UnverifiedTokens), () => new List<string>()); set => this[nameof(UnverifiedTokens)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseVerifiedApi { get => (bool)this[nameof(UseVerifiedApi)]; set => this[nameof(UseVerifiedApi)] = value; }

        [UserScopedSetting, DefaultSettingValue("1000")]
        public int LimitPerDay { get => (int)this[nameof(LimitPerDay)]; set => this[nameof(LimitPerDay)] = value; }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int TimeForParseEmail { get => (int)this[nameof(TimeForParseEmail)]; set => this[nameof(TimeForParseEmail)] = value; }

        [UserScopedSetting]
        public List<DateTime> LastDayRequests { get => Get(nameof(LastDayRequests), () => new List<DateTime>()); set => this[nameof(LastDayRequests)] = value; }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Binary)]
        public Dictionary<string, ExportField> ColumnsToExport
        {
            get => Get(nameof(ColumnsToExport), () => LocalSettings.DefaultFields.ToDictionary(f => f.PropertyName));
            set => this[nameof(ColumnsToExport)] = value;
        }

        [UserScopedSetting, DefaultSettingValue(",")]
        public string DelimiterChar { get => (string)this[nameof(DelimiterChar)]; set => this[nameof(DelimiterChar)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseProxy { get => (bool)this[nameof(UseProxy)]; set => this[nameof(UseProxy)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Host { get => (string)this[nameof(Host)]; set => this[nameof(Host)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int Port { get => (int)this[nameof(Port)]; set => this[nameof(Port)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsAuthenticationNeeded { get => (bool)this[nameof(IsAuthenticationNeeded)]; set => this[nameof(IsAuthenticationNeeded)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Username { get => (string)this[nameof(Username)]; set => this[nameof(Username)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Password { get => (string)this[nameof(Password)]; set => this[nameof(Password)] = value; }

        /// <summary>
        /// Where the maps web services are asked; every request address starts with it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("https://maps.googleapis.com/maps/api")]
        public string MapsApiUrl { get => (string)this[nameof(MapsApiUrl)]; set => this[nameof(MapsApiUrl)] = value; }

        /// <summary>
        /// Filled at first use, as a list or a dictionary has no default in text form.
        /// </summary>
        private T Get<T>(string name, Func<T> create) where T : class
            => (T)this[name] ?? (T)(this[name] = create());
    }
}
