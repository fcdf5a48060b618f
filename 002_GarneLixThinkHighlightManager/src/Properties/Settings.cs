using System.Configuration;

namespace GarneLix.ThinkHighlight.Manager.Properties
{
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		/// <summary>
		/// The server of the last successful connect, offered again by FormConnect.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue(@".\SQLEXPRESS")]
		public string LastServer
		{
			get { return (string)this[nameof(LastServer)]; }
			set { this[nameof(LastServer)] = value; }
		}

		/// <summary>
		/// The web service's base address, ending in a slash.
		/// </summary>
		[ApplicationScopedSetting]
		[DefaultSettingValue("https://api.garnelix.com/")]
		public string UrlApi
		{
			get { return (string)this[nameof(UrlApi)]; }
		}
	}
}
