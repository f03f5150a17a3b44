/*
 * Records for sources, boards and clips that serialize to JSON. Locators, accounts and a clip's
 * linked source object are kept out of that output.
 */
namespace TgArchive.Infrastructure;

public sealed record GridSource(string Id, string Kind, string Name, [property: System.Text.Json.Serialization.JsonIgnore] string Locator, [property: System.Text.Json.Serialization.JsonIgnore] string? Account);

public sealed record GridBoard(string Id, string Name, bool Shared, int Count,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool LastPicked = false);

public sealed record GridClip(string Id, string Name, string SourceId, long A, long B, long Duration, int Uses, [property: System.Text.Json.Serialization.JsonIgnore] GridSource Source)
{
    public string State { get; init; } = "missing";
    /// <summary>
    /// Read through the attached Source, so Source must be set; State stays missing unless an
    /// initializer sets it.
    /// </summary>
    public string SourceKind => Source.Kind;

    public string? PosterUrl { get; init; }
}
