// Stand-in for Dalamud's SeString (the game and Dalamud are not available here): a list of payloads whose visible text is the text payloads joined.
namespace Dalamud.Game.Text.SeStringHandling
{
    using Dalamud.Game.Text.SeStringHandling.Payloads;

    public abstract class Payload
    {
        /// <summary>The visible text this payload adds (none for links).</summary>
        public virtual string Text => string.Empty;
    }

    public sealed class SeString(params Payload[] payloads)
    {
        public List<Payload> Payloads { get; } = [.. payloads];

        public string TextValue => string.Concat(Payloads.Select(payload => payload.Text));

        public static implicit operator SeString(string text) => new(new TextPayload(text));

        public SeString Append(SeString other)
        {
            Payloads.AddRange(other.Payloads);
            return this;
        }

        public SeString Append(Payload payload)
        {
            Payloads.Add(payload);
            return this;
        }

        /// <summary>A chat link that opens a Party Finder listing; its text names the listing and its leader.</summary>
        public static SeString CreatePartyFinderLink(uint listingId, string recruiterName, bool isCrossWorld = false) =>
            new(new PartyFinderPayload(),
                new TextPayload($"[Party Finder listing {listingId} of {recruiterName}{(isCrossWorld ? ", cross-world" : "")}]"));

        public override string ToString() => TextValue;
    }

    /// <summary>Builds an SeString from text and colour payloads.</summary>
    public sealed class SeStringBuilder
    {
        private readonly SeString built = new();

        public SeStringBuilder AddText(string text) => Add(new TextPayload(text));

        /// <summary>Starts text in one of the game's UI colours.</summary>
        public SeStringBuilder AddUiForeground(ushort colorKey) => Add(new UIForegroundPayload());

        /// <summary>Ends the UI colour.</summary>
        public SeStringBuilder AddUiForegroundOff() => Add(new UIForegroundPayload());

        public SeString Build() => new([.. built.Payloads]);

        private SeStringBuilder Add(Payload payload)
        {
            built.Append(payload);
            return this;
        }
    }
}

namespace Dalamud.Game.Text.SeStringHandling.Payloads
{
    public sealed class TextPayload(string text) : Payload
    {
        public override string Text => text;
    }

    public sealed class ItemPayload(uint itemId) : Payload
    {
        public uint ItemId { get; } = itemId;
    }

    /// <summary>A UI colour change.</summary>
    public sealed class UIForegroundPayload : Payload
    {
    }

    public sealed class PartyFinderPayload : Payload
    {
    }
}
