/*
 * Immutable settings record grouping concurrency caps, timeout and retention periods, scheduler
 * run-state flags, and DRARERIA control modes, action toggles and limits. The defaults lean to the
 * off position: all three control modes are Off, every action toggle is false and both kill
 * switches are engaged.
 */
namespace ElnoRa.Core;

public sealed record AppSettings
{
    // ── 并发上限 ──
    public int GlobalMaxConcurrency { get; init; } = 2;
    /// <summary>
    /// With the defaults, the per-engine caps add up to 5 (2 + 1 + 2), while the global cap is 2.
    /// </summary>
    public int ExcelMaxConcurrency { get; init; } = 2;
    public int WpsMaxConcurrency { get; init; } = 1;
    public int PluginMaxConcurrency { get; init; } = 2;

    // ── 超时与保留 ──
    public int DefaultInactivityTimeoutMinutes { get; init; } = 30;
    public int RecoveryRetentionDays { get; init; } = 30;

    // ── 运行状态 ──
    public bool SchedulerPaused { get; init; } = false;
    public bool StartAgentAtLogin { get; init; } = true;
    public bool DeveloperModeEnabled { get; init; } = false;

    // ── DRARERIA ──
    public DrareriaControlMode DrareriaRouteDecisionMode { get; init; } = DrareriaControlMode.Off;
    public DrareriaControlMode DrareriaUiErrorControlMode { get; init; } = DrareriaControlMode.Off;
    public DrareriaControlMode DrareriaRecoveryControlMode { get; init; } = DrareriaControlMode.Off;
    /// <summary>
    /// This switch and the cross-engine kill switch are the only DRARERIA booleans that default to
    /// true.
    /// </summary>
    public bool DrareriaKillSwitchEngaged { get; init; } = true; // 默认安全开启

    // ── DRARERIA 动作开关 ──
    public bool DrareriaDynamicTimeoutEnabled { get; init; } = false;
    public bool DrareriaSameEngineRecoveryEnabled { get; init; } = false;
    public bool DrareriaSameRouteRetryEnabled { get; init; } = false;
    public bool DrareriaCleanInstanceRestartEnabled { get; init; } = false;
    public bool DrareriaCheckpointRecoveryEnabled { get; init; } = false;
    public bool DrareriaBatchShrinkRecoveryEnabled { get; init; } = false;
    public bool DrareriaSameEngineVersionFallbackEnabled { get; init; } = false;
    public bool DrareriaFileIsolationEnabled { get; init; } = false;
    public bool DrareriaCrossEngineShadowEnabled { get; init; } = false;
    public bool DrareriaCrossEngineControlledEnabled { get; init; } = false;
    public bool DrareriaCrossEngineKillSwitchEngaged { get; init; } = true; // 默认安全开启
    public bool DrareriaCrossEngineR2Enabled { get; init; } = false; // 跨引擎控制正式开放

    // ── DRARERIA 安全限流 ──
    public int DrareriaCrossEngineMinimumShadowObservations { get; init; } = 100;
    /// <summary>
    /// The record validates nothing, so init accepts any int here and in the neighbouring limits,
    /// including zero or negative values.
    /// </summary>
    public int DrareriaMaximumActionsPerRun { get; init; } = 1;
    public int DrareriaConsecutiveFailureThreshold { get; init; } = 3;
}
