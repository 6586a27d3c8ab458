/*
 * Pairs a search's options with an id and a display name. Normalize replaces an empty id, a blank
 * name or null options before normalizing the options, and Duplicate gives an independent copy
 * with a fresh id.
 */
using System;

namespace ZeroTweaks.Modules;

[Serializable]
public sealed class PartyFinderSearchPreset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New search";
    public PartyFinderSearchOptions Options { get; set; } = new();

    public void Normalize()
    {
        if (Id == Guid.Empty)
            Id = Guid.NewGuid();

        Name = string.IsNullOrWhiteSpace(Name) ? "Unnamed search" : Name.Trim();
        Options ??= new PartyFinderSearchOptions();
        Options.Normalize();
    }

    public PartyFinderSearchPreset Duplicate()
        => new()
        {
            Id = Guid.NewGuid(),
            Name = Name + " copy",
            Options = Options.Clone(),
        };
}
