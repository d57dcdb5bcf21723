/*
 * Holds the result of inspecting WPS spreadsheet COM automation registration and turns it into a
 * report for the user. Empty strings mean "not found". WpsInstalled and CanRegister are computed
 * from string lengths and the conflict flag, so they always agree with the init values.
 * ToDisplayText writes one conclusion line, one line per detected value, an optional conflict line
 * and fixed notes.
 */
using System.Text;

namespace ElnoRa.Engines;

public sealed record WpsComRegistrationDiagnosis
{
    public string SpreadsheetExecutable { get; init; } = "";
    public string LauncherExecutable { get; init; } = "";
    public string Version { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string RegisteredServer { get; init; } = "";
    public bool RegistrationComplete { get; init; }
    public bool RegistrationConflict { get; init; }
    public string ConflictDetail { get; init; } = "";
    /// <summary>
    /// Only an empty spreadsheet path means WPS is absent; a whitespace-only path still counts as
    /// installed.
    /// </summary>
    public bool WpsInstalled => SpreadsheetExecutable.Length > 0;
    /// <summary>
    /// RegistrationComplete does not affect this; an already complete registration can still be
    /// registered again.
    /// </summary>
    public bool CanRegister => WpsInstalled && LauncherExecutable.Length > 0 && !RegistrationConflict;

    public string ToDisplayText()
    {
        var builder = new StringBuilder();
        builder.AppendLine(Conclusion());
        builder.AppendLine();
        builder.AppendLine($"WPS 表格：{ValueOrUnknown(SpreadsheetExecutable)}");
        builder.AppendLine($"版本/架构：{ValueOrUnknown(Version)} / {ValueOrUnknown(Architecture)}");
        builder.AppendLine($"自动化启动器：{ValueOrUnknown(LauncherExecutable)}");
        builder.AppendLine($"KET.Application：{ValueOrUnknown(RegisteredServer)}");
        if (ConflictDetail.Length > 0)
        {
            builder.AppendLine($"冲突：{ConflictDetail}");
        }
        builder.AppendLine();
        builder.AppendLine("安全说明：");
        builder.AppendLine("1. 仅写入当前 Windows 用户的 WPS COM 自动化注册，不需要管理员权限。");
        builder.AppendLine("2. 不修改 WPS 的 JS/VBA 开发环境、宏安全设置或 Excel.Application。");
        builder.AppendLine("3. 写入后会启动一个独立 WPS 表格实例核对 PID，并正常退出。");
        builder.AppendLine("4. 任一步失败都会恢复操作前的注册表内容；不会结束用户已有的 WPS 进程。");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Checks run in priority order, so an install with no launcher and a conflict reports only the
    /// missing launcher.
    /// </summary>
    private string Conclusion()
    {
        if (!WpsInstalled)
        {
            return "结论：未找到可信的 WPS 表格安装。";
        }
        if (LauncherExecutable.Length == 0)
        {
            return "结论：已找到 WPS 表格，但缺少自动化启动器 ksolaunch.exe。";
        }
        if (RegistrationConflict)
        {
            return "结论：检测到同名 COM 注册冲突，为避免覆盖其他软件，自动注册已锁定。";
        }
        if (!RegistrationComplete)
        {
            return "结论：WPS 已安装但 COM 自动化注册缺失，可以自动注册并验证。";
        }
        return "结论：WPS COM 自动化注册完整，可直接验证。";
    }

    /// <summary>
    /// Unlike the length checks above, a whitespace-only value shows the undetected placeholder
    /// here.
    /// </summary>
    private static string ValueOrUnknown(string value) => string.IsNullOrWhiteSpace(value) ? "未检测到" : value;
}
