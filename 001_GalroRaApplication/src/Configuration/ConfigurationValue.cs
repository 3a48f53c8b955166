/*
 * Holds one configuration value together with its source and an optional version.
 */
namespace GalroRa.Application.Configuration;

public sealed record ConfigurationValue(
    string Value,
    ConfigurationSource Source,
    string? Version = null);
