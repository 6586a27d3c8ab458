// Stand-in for Dalamud's interface types (the game and Dalamud are not available here): the icons title bar buttons name.
namespace Dalamud.Interface;

/// <summary>Font Awesome icons, as src/ names them.</summary>
public enum FontAwesomeIcon
{
    Heart,
}
