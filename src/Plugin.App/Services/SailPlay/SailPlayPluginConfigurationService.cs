/*
 * Two configuration services for SailPlayPluginConfig: the obsolete one reads XML files, and the
 * current one reads JSON files through RemoteConfigurationService. The current service takes its
 * default config from the old service's Get. Load switches an http address for the first account
 * to https and saves it. It then fills in a missing OrderHandlingRule.
 */
using System;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Models;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services.SailPlay;

[Obsolete("Не использовать, создан для работы со старым конфигом.")]
public sealed class OldSailPlayPluginConfigurationService : ConfigurationService<SailPlayPluginConfig>
{
	public OldSailPlayPluginConfigurationService(
		GeneralTerminalInfo generalTerminal,
		IAppCache appCache,
		ILogger logger)
		 : base(
		generalTerminal,
		appCache,
		logger)
	{
	}

	protected override string BaseConfigFileName => "base.sailplay_plugin_config.xml";

	protected override string ConfigFileName => "sailplay_plugin_config.xml";

	protected override SailPlayPluginConfig GetDefaultConfig()
	{
		// Only the first account gets a server address and empty credential fields; the second is
		// left with SailPlayConfig's own defaults, and RangeCountCharCardNumber is kept as the
		// string "10".
		return new SailPlayPluginConfig
		{
			FirstSailPlayAccount = new SailPlayConfig
			{
				Server = "https://sailplay.ru",
				PinCode = "",
				StoreDepartmentId = "",
				StoreDepartmentKey = "",
			},

			SecondSailPlayAccount = new SailPlayConfig(),
			IsBonusesUse = true,
			PrintAdditionalInformation = true,
			AutoShowLoyalty = true,
			RegistrationEnabled = false,
			DarkMode = true,
			RangeCountCharCardNumber = "10",

			OrderHandlingRule = new OrderHandlingRule(),
		};
	}
}

/// <summary>Реализует сервис по работе с конфигурационным файлом.</summary>
public sealed class SailPlayPluginConfigurationService : RemoteConfigurationService<SailPlayPluginConfig>
{
	private readonly OldSailPlayPluginConfigurationService _oldConfigService;

	/// <inheritdoc cref="SailPlayPluginConfigurationService"/>
	public SailPlayPluginConfigurationService(ITerminalService terminalService,
											  GeneralTerminalInfo terminalInfo,
											  IAppCache appCache,
											  ILogger logger)
		 : base(terminalService,
				terminalInfo,
				appCache,
				logger)
	{
		_oldConfigService = new OldSailPlayPluginConfigurationService(terminalInfo,
																	  appCache,
																	  logger);
	}

	/// <inheritdoc />
	protected override string BaseConfigFileName => "base.sailplay_plugin_config.json";

	/// <inheritdoc />
	protected override string ConfigFileName => "sailplay_plugin_config.json";

	/// <inheritdoc />
	public override SailPlayPluginConfig Load()
	{
		var config = base.Load();

		if (config.FirstSailPlayAccount.Server.TrimStart().StartsWith("http://"))
		{
			config.FirstSailPlayAccount.Server = config.FirstSailPlayAccount.Server.Replace("http://", "https://");
			// The upgraded address is saved, so a later Load no longer matches the http test.
			Save(config);
		}

		// This fill happens after any Save above, so it stays in memory only.
		config.OrderHandlingRule = config.OrderHandlingRule ?? new OrderHandlingRule();

		return config;
	}

	/// <inheritdoc />
	protected override SailPlayPluginConfig GetDefaultConfig()
	{
		// Defaults are read through the old XML service instead of being built here.
		return _oldConfigService.Get();
	}
}
