/*
 * Defines the data shapes for a product catalog: a catalog document holds products, each with
 * per-platform variants, mapped to snake_case JSON keys. It also defines a flat card record and a
 * parse-result record that reports success, the catalog or an error, and diagnostics.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace PixBatch.Core.Discovery;

/// <summary>
/// Non-nullable strings default to empty and Variants defaults to an empty array, so a JSON object
/// that omits a key yields "" or [] rather than null.
/// </summary>
public sealed record DiscoveryProduct
{
    [JsonPropertyName("app_id")]
    public string AppId { get; init; } = "";

    [JsonPropertyName("owner")]
    public string Owner { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    [JsonPropertyName("icon_key")]
    public string IconKey { get; init; } = "";

    [JsonPropertyName("order")]
    public int Order { get; init; }

    [JsonPropertyName("detail_url")]
    public string DetailUrl { get; init; } = "";

    [JsonPropertyName("variants")]
    public DiscoveryVariant[] Variants { get; init; } = [];
}

public sealed record DiscoveryVariant
{
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "";

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    /// <summary>
    /// Unlike the other variant fields, these two are nullable, so an absent download link stays
    /// null instead of becoming an empty string.
    /// </summary>
    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("download_kind")]
    public string? DownloadKind { get; init; }
}

public sealed record DiscoveryCard(
    string AppId,
    string Name,
    string Summary,
    string IconKey,
    string[] ShippingPlatforms,
    string DetailUrl,
    string? CurrentDownloadUrl,
    string? CurrentDownloadKind,
    bool SupportsCurrentDevice);

public sealed record DiscoveryParseResult(
    bool Success,
    DiscoveryCatalogDocument? Catalog,
    string? Error,
    IReadOnlyList<string> Diagnostics);

public sealed record DiscoveryCatalogDocument
{
    [JsonPropertyName("products")]
    public DiscoveryProduct[] Products { get; init; } = [];
}
