/*
 * Chooses whether discovery lists cover only the current platform or all platforms.
 */
namespace PixBatch.Core.Discovery;

public enum DiscoveryPlatformFilter
{
    CurrentPlatform,
    AllPlatforms,
}
