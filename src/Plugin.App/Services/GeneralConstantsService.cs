/*
 * Supplies the plugin's fixed values: the licence module id, the release version and type, the
 * error-reporting DSN, the PIN of the plugin user, and the component key and token.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IGeneralConstantsService"/>
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        /// <summary> Лицензия плагина </summary>
        public const int PluginLicense = 21016318;

        public const string Version = "1.1.1.22";

        /// <inheritdoc/>
        public string SentryDsn => "https://SENTRY_KEY@sentry.example/24";

        /// <inheritdoc/>
        public string ReleaseType => "dev";

        /// <inheritdoc/>
        public int PluginLicenseModuleId => PluginLicense;

        /// <inheritdoc/>
        public string IikoUserPin => "USER_PIN";

        /// <inheritdoc/>
        public string ReleaseVersion => Version;

        /// <summary>
        /// Stamped on every diagnostic item by DiagnosticService, next to the terminal's device
        /// Guid.
        /// </summary>
        public string ComponentKey => "iiko-braleria-sailplay";

        public string ComponentToken => "COMPONENT_TOKEN";
    }
}
