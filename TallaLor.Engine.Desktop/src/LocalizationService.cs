using TallaLor.Installer;

namespace TallaLor.Engine.Desktop;

/// <summary>
/// Texts come from LanguageCatalog, so the design's translations and the uninstaller's overrides
/// reach every window that uses this service.
/// </summary>
public sealed class LocalizationService(string culture)
{
    public string Culture { get; set; } = LanguageCatalog.NormalizeCulture(culture);

    public string Text(string key) => LanguageCatalog.Resources(Culture)[key];

    public static string DefaultCulture(string uiCultureName) => LanguageCatalog.NormalizeCulture(uiCultureName);
}
