/*
 * Describes installed.json, which Autostart reads to find a tool's folder, executable and launch
 * arguments by its id.
 */
namespace Toolbox.Mcp;

internal sealed class InstalledRegistry
{
    public Dictionary<string, InstalledTool> Tools { get; init; } = new Dictionary<string, InstalledTool>();
}

internal sealed class InstalledTool
{
    public string Id { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public string Exe { get; init; } = string.Empty;

    /// <summary>
    /// Each entry becomes one process argument, ahead of any --agent or --background switch added
    /// by Autostart.
    /// </summary>
    public List<string> Args { get; init; } = new List<string>();
}
