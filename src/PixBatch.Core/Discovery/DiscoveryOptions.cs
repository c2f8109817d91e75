/*
 * Holds fixed settings for the discovery module: identifiers and rule versions, this app's id and
 * platform, and a homepage link with no catalog URL set. It also sets an empty related-app list
 * and browser download mode, and turns off both planned listings and analytics.
 */
namespace PixBatch.Core.Discovery;

public static class DiscoveryOptions
{
    public const string ModuleId = "discovery";
    public const string ModuleRulesVersion = "0.2.1";
    public const string CommonRulesVersion = "0.1.0";
    public const string PackageVersion = "0.4.0";

    public const string AppId = "pixbatch";

    public const string Platform = "windows";

    public const string HomepageUrl = "https://welvoria.cc/";
    public static readonly string? CatalogUrl = null;

    public static readonly string[] RelatedAppIds = [];

    public const string DownloadMode = "browser";
    public const bool ShowPlanned = false;
    public const bool Analytics = false;
}
