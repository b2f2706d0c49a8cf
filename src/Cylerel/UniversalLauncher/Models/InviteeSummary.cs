/*
 * Immutable record of one invitee's name, character and online status.
 */
namespace Cylerel.UniversalLauncher.Models;

public sealed record InviteeSummary(
    string DisplayName,
    bool HasCharacter,
    bool IsOnline = false,
    int PortraitId = 0,
    int ProfessionId = 0);
