/*
 * Immutable record holding one draft text value for an archive creator.
 */
namespace TgArchive.Infrastructure;

public sealed record ArchiveCreatorDraft(string Text);
