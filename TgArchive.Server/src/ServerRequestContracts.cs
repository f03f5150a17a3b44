/*
 * Request bodies the server binds from JSON, each a positional record with one or two values; the
 * two enum-valued records carry their enum as a name string.
 */
using System.Text.Json.Serialization;
using TgArchive.Core;

/// <summary>
/// SeedDemoData falls back to false when the body omits it.
/// </summary>
public sealed record CreateAccountRequest(string DisplayName, bool SeedDemoData = false);
public sealed record AccountDisplayNameRequest(string DisplayName);
public sealed record FocusedSenderRequest(string SenderId);
public sealed record ToggleRequest(bool Enabled);
public sealed record PrivacyPreferencesRequest(bool Enabled, int RevealDelayMs);
public sealed record InviteShareLanguageRequest(string Language);
public sealed record ValueRequest(string Value);
public sealed record ActionRequest(string Action);
/// <summary>
/// An enum name missing from ChatCollectionMode makes deserialization fail.
/// </summary>
public sealed record ChatCollectionModeRequest([property: JsonConverter(typeof(JsonStringEnumConverter))] ChatCollectionMode Mode);
public sealed record CollectionOrderRequest([property: JsonConverter(typeof(JsonStringEnumConverter))] CollectionOrderAction Action);
