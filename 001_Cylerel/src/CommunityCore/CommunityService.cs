namespace Cylerel.CommunityCore;

public sealed record CommunityPatchProfileResult(
    bool Applied,
    long Generation,
    string Detail,
    long MinimumCommunityGeneration = 0,
    IReadOnlyList<CommunityPatchMirror> Mirrors = null);

public sealed record CommunityPatchMirror(
    string Host, int Port, string Address, string PathPrefix = "");
