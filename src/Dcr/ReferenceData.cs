/*
 * Immutable positional records for sites and categories, compared by value.
 */
namespace MelbeNor.Dcr;

internal sealed record RefSite(int Id, string Name);

internal sealed record RefCategory(int Id, string Name, string CompleteName, int? ParentId);
