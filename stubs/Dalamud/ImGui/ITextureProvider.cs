// Stand-in for Dalamud's texture service (the game and Dalamud are not available here).
using Dalamud.Interface.Textures;

namespace Dalamud.Plugin.Services;

public interface ITextureProvider
{
    ISharedImmediateTexture GetFromFile(string path);

    ISharedImmediateTexture GetFromGameIcon(GameIconLookup lookup);
}
