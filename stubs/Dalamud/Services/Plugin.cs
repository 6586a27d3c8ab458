// Stand-in for Dalamud's plug-in surface (the game and Dalamud are not available here): plug-in, interface, UI builder, IoC, configuration.
namespace Dalamud.Plugin
{
    using Dalamud.Configuration;

    public interface IDalamudPlugin : IDisposable
    {
    }

    public interface IDalamudPluginInterface
    {
        IUiBuilder UiBuilder { get; }
        FileInfo AssemblyLocation { get; }
        IPluginConfiguration? GetPluginConfig();
        void SavePluginConfig(IPluginConfiguration? configuration);
        string GetPluginConfigDirectory();
    }

    public interface IUiBuilder
    {
        event Action? Draw;
        event Action? OpenMainUi;
        event Action? OpenConfigUi;
    }
}

namespace Dalamud.IoC
{
    /// <summary>Marks a property Dalamud fills with a service before the plug-in is constructed.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}
