namespace ElnoRa.Core;

/// <summary>The task kinds, step actions and capabilities <see cref="SignedProtocolValidator"/> accepts in a portable task.</summary>
public static class PortableTaskActionIdentifiers
{
    public const string MacroTaskKind = "Macro";
    public const string PluginTaskKind = "PluginAction";
    public const string OfficeMacro = "office_macro";
    public const string PluginAction = "plugin_action";
    public const string TaskExecuteCapability = "task.execute";
    public const string OfficeMacroCapability = "office.macro";
    public const string PluginActionCapability = "plugin.action";
}
