/*
 * A ResourceService whose dark theme follows the DarkMode flag in the SailPlay plugin
 * configuration.
 */
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services.SailPlay;

/// <inheritdoc />
public class SimpleResourceService : ResourceService
{
	private readonly RemoteConfigurationService<SailPlayPluginConfig> _config;

	/// <inheritdoc />
	public SimpleResourceService(RemoteConfigurationService<SailPlayPluginConfig> config)
	{
		_config = config;

		// _config is assigned before Load runs, so IsDarkTheme always has a config to read.
		Load();
	}

	/// <inheritdoc />
	protected override bool IsDarkTheme => _config.Get().DarkMode;
}
