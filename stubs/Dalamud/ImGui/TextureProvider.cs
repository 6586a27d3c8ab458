// Stand-in for Dalamud's texture service (the game and Dalamud are not available here): the host's implementation.
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Textures;
using Dalamud.Plugin.Services;

namespace HostStandIn;

/// <summary>The texture service: a file's texture loads when the file exists, a game icon's whenever its id is not 0.</summary>
public sealed class TextureProvider : ITextureProvider
{
    private static long nextHandle;

    public ISharedImmediateTexture GetFromFile(string path) => new Texture(File.Exists(path));

    public ISharedImmediateTexture GetFromGameIcon(GameIconLookup lookup) => new Texture(lookup.IconId != 0);

    private sealed class Texture(bool available) : ISharedImmediateTexture
    {
        public IDalamudTextureWrap? GetWrapOrDefault() =>
            available ? new Wrap(new ImTextureID((nint)Interlocked.Increment(ref nextHandle))) : null;
    }

    private sealed class Wrap(ImTextureID handle) : IDalamudTextureWrap
    {
        public ImTextureID Handle { get; } = handle;

        public void Dispose()
        {
        }
    }
}
