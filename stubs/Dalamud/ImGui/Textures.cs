// Stand-in for Dalamud's textures (the game and Dalamud are not available here): game icon lookups and texture wraps.
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Textures;

/// <summary>Names a game icon.</summary>
public struct GameIconLookup
{
    public uint IconId { get; set; }
}

/// <summary>A texture that may still be loading.</summary>
public interface ISharedImmediateTexture
{
    /// <summary>The loaded texture, or null while it is not (yet) available.</summary>
    IDalamudTextureWrap? GetWrapOrDefault();
}

/// <summary>A loaded texture ImGui can draw.</summary>
public interface IDalamudTextureWrap : IDisposable
{
    ImTextureID Handle { get; }
}
