/*
 * Builds the settings page: it reads the stored settings once, shows each value as a text field,
 * checkbox or enum picker on one stack panel, and wires a Save button that turns the edited
 * controls back into a settings value. Saving runs in a fixed order. It checks the developer-mode
 * administrator rule, persists the settings, pushes the kill-switch state to every active run's
 * latest attempt, and finally updates the Windows sign-in registration for the Agent. The
 * repository and the paths object are the only state the page shares with the rest of the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Desktop
{
    public sealed partial class MainWindow
    {
        private UIElement SettingsPage()
        {
            // The Save handler below captures this snapshot and copies it with a with expression.
            // Any setting this page does not show keeps the value read here.
            var current = _repository.GetSettings();
            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 620 };
            // Field receives the panel, and the Save handler later reads each returned control's
            // Text. The second argument is the initial text, taken from the current setting.
            var global = Field(panel, "Global max concurrency", current.GlobalMaxConcurrency.ToString());
            var excel = Field(panel, "Excel max concurrency", current.ExcelMaxConcurrency.ToString());
            var plugin = Field(panel, "Plugin max concurrency", current.PluginMaxConcurrency.ToString());
            var timeout = Field(panel, "Default inactivity timeout (minutes)", current.DefaultInactivityTimeoutMinutes.ToString());
            var retention = Field(panel, "Recovery data retention (days)", current.RecoveryRetentionDays.ToString());
            var drareriaCrossEngineMinimumObservations = Field(panel, "DRARERIA cross-engine minimum successful shadow observations",
                current.DrareriaCrossEngineMinimumShadowObservations.ToString());
            // The checkboxes start from the stored booleans. The Save handler reads them back with
            // IsChecked == true, so an unset or indeterminate box is saved as false.
            var startup = new CheckBox { Content = "Start the Agent after signing in to Windows", IsChecked = current.StartAgentAtLogin, Margin = new Thickness(0, 10, 0, 10) };
            var developerMode = new CheckBox
            {
                Content = "Developer mode (allows importing a local EXE as an unsigned plugin)",
                IsChecked = current.DeveloperModeEnabled,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(startup);
            panel.Children.Add(developerMode);
            // EnumField is typed to DrareriaControlMode. SelectedEnum reads it back at save time
            // with Off as the value passed for each picker.
            var drareriaRouteMode = EnumField<DrareriaControlMode>(panel, "DRARERIA route decision mode (Route Decision, stages 1/2)", current.DrareriaRouteDecisionMode);
            var drareriaUiMode = EnumField<DrareriaControlMode>(panel, "DRARERIA UI error control mode (UI Error Control, stage 4)", current.DrareriaUiErrorControlMode);
            var drareriaRecoveryMode = EnumField<DrareriaControlMode>(panel, "DRARERIA recovery execution mode (Recovery Execution, stage 4, off by default)",
                current.DrareriaRecoveryControlMode);
            var drareriaKillSwitch = new CheckBox
            {
                Content = "DRARERIA kill switch (immediately blocks every control action that has not started)",
                IsChecked = current.DrareriaKillSwitchEngaged,
                Margin = new Thickness(0, 6, 0, 6)
            };
            var drareriaDynamicTimeout = new CheckBox
            {
                Content = "Record DRARERIA dynamic soft-timeout decisions (Suspect only)",
                IsChecked = current.DrareriaDynamicTimeoutEnabled,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var drareriaSameEngine = new CheckBox
            {
                Content = "Allow same-engine recovery approved by an independent gate (automatic VBA retry stays disabled)",
                IsChecked = current.DrareriaSameEngineRecoveryEnabled,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The left margin of 18 indents this option and the next four under the same-engine
            // recovery checkbox. Only the layout groups them: each box is saved on its own,
            // whatever the parent box holds.
            var drareriaSameRouteRetry = new CheckBox
            {
                Content = "DRARERIA delayed same-route retry (certified read-only plugins only; not for VBA)",
                IsChecked = current.DrareriaSameRouteRetryEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaCleanInstanceRestart = new CheckBox
            {
                Content = "DRARERIA retry after a clean dedicated-instance exit (off by default)",
                IsChecked = current.DrareriaCleanInstanceRestartEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaCheckpointRecovery = new CheckBox
            {
                Content = "DRARERIA trusted checkpoint resume (unsealed checkpoints are rejected)",
                IsChecked = current.DrareriaCheckpointRecoveryEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaBatchShrinkRecovery = new CheckBox
            {
                Content = "DRARERIA batch-shrink recovery (uncertified plans are rejected)",
                IsChecked = current.DrareriaBatchShrinkRecoveryEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaVersionFallback = new CheckBox
            {
                Content = "DRARERIA same-engine stable-version fallback (requires a certification certificate)",
                IsChecked = current.DrareriaSameEngineVersionFallbackEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaFileIsolation = new CheckBox
            {
                Content = "DRARERIA may isolate the current input (workspace copy, managed process, and R1 gate only)",
                IsChecked = current.DrareriaFileIsolationEnabled,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var drareriaCrossEngineShadow = new CheckBox
            {
                Content = "DRARERIA cross-engine shadow evidence collection (requires an equivalence certificate)",
                IsChecked = current.DrareriaCrossEngineShadowEnabled,
                Margin = new Thickness(0, 8, 0, 6)
            };
            // Indented by 18 under the cross-engine shadow checkbox, as are the kill switch and R2
            // boxes that follow. Like the other indented options, they are saved independently of
            // it.
            var drareriaCrossEngineControlled = new CheckBox
            {
                Content = "DRARERIA cross-engine controlled admission (all hard gates still apply)",
                IsChecked = current.DrareriaCrossEngineControlledEnabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaCrossEngineKillSwitch = new CheckBox
            {
                Content = "DRARERIA cross-engine kill switch (stays engaged by default)",
                IsChecked = current.DrareriaCrossEngineKillSwitchEngaged,
                Margin = new Thickness(18, 0, 0, 6)
            };
            var drareriaCrossEngineR2 = new CheckBox
            {
                Content = "DRARERIA cross-engine R2 recovery proof available",
                IsChecked = current.DrareriaCrossEngineR2Enabled,
                Margin = new Thickness(18, 0, 0, 6)
            };
            // The order of these Add calls sets the on-screen order of the checkboxes, which
            // matches the indentation grouping chosen above.
            panel.Children.Add(drareriaKillSwitch);
            panel.Children.Add(drareriaDynamicTimeout);
            panel.Children.Add(drareriaSameEngine);
            panel.Children.Add(drareriaSameRouteRetry);
            panel.Children.Add(drareriaCleanInstanceRestart);
            panel.Children.Add(drareriaCheckpointRecovery);
            panel.Children.Add(drareriaBatchShrinkRecovery);
            panel.Children.Add(drareriaVersionFallback);
            panel.Children.Add(drareriaFileIsolation);
            panel.Children.Add(drareriaCrossEngineShadow);
            panel.Children.Add(drareriaCrossEngineControlled);
            panel.Children.Add(drareriaCrossEngineKillSwitch);
            panel.Children.Add(drareriaCrossEngineR2);
            panel.Children.Add(Button("Save settings", () =>
            {
                // The copy starts from the snapshot taken when the page was built. Each text field
                // goes through Parse with its own second number: 2 for the three concurrency
                // limits, 30 for the timeout and retention, and 100 for the observation minimum.
                var updated = current with
                {
                    GlobalMaxConcurrency = Parse(global.Text, 2), ExcelMaxConcurrency = Parse(excel.Text, 2),
                    PluginMaxConcurrency = Parse(plugin.Text, 2), DefaultInactivityTimeoutMinutes = Parse(timeout.Text, 30),
                    RecoveryRetentionDays = Parse(retention.Text, 30), StartAgentAtLogin = startup.IsChecked == true,
                    DeveloperModeEnabled = developerMode.IsChecked == true,
                    DrareriaRouteDecisionMode = SelectedEnum(drareriaRouteMode, DrareriaControlMode.Off),
                    DrareriaUiErrorControlMode = SelectedEnum(drareriaUiMode, DrareriaControlMode.Off),
                    DrareriaRecoveryControlMode = SelectedEnum(drareriaRecoveryMode, DrareriaControlMode.Off),
                    DrareriaKillSwitchEngaged = drareriaKillSwitch.IsChecked == true,
                    DrareriaDynamicTimeoutEnabled = drareriaDynamicTimeout.IsChecked == true,
                    DrareriaSameEngineRecoveryEnabled = drareriaSameEngine.IsChecked == true,
                    DrareriaSameRouteRetryEnabled = drareriaSameRouteRetry.IsChecked == true,
                    DrareriaCleanInstanceRestartEnabled = drareriaCleanInstanceRestart.IsChecked == true,
                    DrareriaCheckpointRecoveryEnabled = drareriaCheckpointRecovery.IsChecked == true,
                    DrareriaBatchShrinkRecoveryEnabled = drareriaBatchShrinkRecovery.IsChecked == true,
                    DrareriaSameEngineVersionFallbackEnabled = drareriaVersionFallback.IsChecked == true,
                    DrareriaFileIsolationEnabled = drareriaFileIsolation.IsChecked == true,
                    DrareriaCrossEngineShadowEnabled = drareriaCrossEngineShadow.IsChecked == true,
                    DrareriaCrossEngineControlledEnabled = drareriaCrossEngineControlled.IsChecked == true,
                    DrareriaCrossEngineKillSwitchEngaged = drareriaCrossEngineKillSwitch.IsChecked == true,
                    DrareriaCrossEngineR2Enabled = drareriaCrossEngineR2.IsChecked == true,
                    DrareriaCrossEngineMinimumShadowObservations = Parse(drareriaCrossEngineMinimumObservations.Text,
                        100)
                };
                // The policy compares the old and new settings. IsAdministrator is consulted only
                // when the policy asks for it, because && short-circuits.
                if (DeveloperModePolicy.RequiresAdministratorToSave(current, updated) && !IsAdministrator())
                {
                    // On refusal, the handler returns before anything is persisted. No
                    // live-control file is written and the startup registration stays unchanged,
                    // so the stored settings stay exactly as they were.
                    MessageBox.Show("Only a Windows administrator can enable developer mode.", "ElnoRa",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The settings are persisted before the runs are updated, so the stored value
                // already holds the new kill-switch state when the loop below runs.
                _repository.SaveSettings(updated);
                foreach (var active in _repository.ListActiveRuns())
                {
                    // Only the latest attempt of each run receives the control file. A run with no
                    // attempt yet is skipped.
                    var attempt = _repository.GetLatestAttempt(active.Id);
                    if (attempt is null)
                    {
                        continue;
                    }
                    try
                    {
                        // This writes the kill-switch flag into the attempt's runtime directory,
                        // so runs already in progress can see the change. IO and access-denied
                        // errors are swallowed per run, so one unwritable directory does not stop
                        // the other runs or the rest of the save. Any other exception type
                        // propagates out of the handler.
                        ElnoRa.Contracts.DrareriaLiveControl.Write(attempt.RuntimeDirectory,
                            updated.DrareriaKillSwitchEngaged);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                // The Agent executable is looked up beside the running application's base
                // directory.
                var agentExecutable = Path.Combine(AppContext.BaseDirectory, "ElnoRa.Agent.exe");
                // If the Agent executable is absent, the sign-in registration is left as it was.
                // StartAgentAtLogin is still stored, so the saved value and the actual
                // registration can differ.
                if (File.Exists(agentExecutable))
                {
                    // The chosen flag, the Agent path and the application root are all passed, so
                    // the registration follows the saved checkbox state.
                    new StartupRegistration().Set(updated.StartAgentAtLogin, agentExecutable, _paths.Root);
                }

                // The confirmation appears whenever the handler gets this far, including when some
                // live-control writes above failed silently.
                MessageBox.Show("Settings saved.", "ElnoRa");
            }));
            return panel;
        }
    }
}
