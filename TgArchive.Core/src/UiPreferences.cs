/*
 * Immutable UI settings record whose parameters all have defaults, allowing parameterless
 * construction.
 */
namespace TgArchive.Core;

public sealed record UiPreferences(
    bool PrivacyModeEnabled = false,
    int PrivacyRevealDelayMs = 1500,
    bool MediaSoundEnabled = false,
    string InviteShareLanguage = "follow",
    bool CheckInReminder = false
);
