/*
 * A WPF dialog for one signed task package: the user binds each resource slot the package declares
 * to a local value, saves those values as a binding profile, grants an authorization on that
 * profile, and then queues a manual run, creates a remote registration or revokes the
 * authorization. The window keeps the current profile and authorization in two fields. Each action
 * reads those fields and replaces them after the service call succeeds. The actions depend on each
 * other in order: granting needs a saved profile, and queuing, registering and revoking need a
 * granted authorization. License state is read fresh for each save, grant or gate check.
 */
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop;

public sealed class SignedTaskBindingWindow : Window
{
    private readonly ElnoRaRepository _repository;
    private readonly LocalLicenseDecisionSource _license;
    private readonly SignedTaskPackageRecordV1 _package;
    private readonly PortableTaskDefinitionV1 _definition;
    private readonly SignedTaskAuthorizationService _service;
    /// <summary>
    /// Keyed by resource slot key with ordinal comparison, so keys differing only in case count as
    /// separate slots; filled in Build and read back by SaveBinding and LoadExisting.
    /// </summary>
    private readonly Dictionary<string, TextBox> _bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Only holds slots that passed the create-approval test in Build, so a slot missing here can
    /// never be sent as approved for creation.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _createApprovals = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults: manual runs start allowed and every other scope starts off, so a grant without
    /// changes covers manual runs only.
    /// </summary>
    private readonly CheckBox _manual = Check("Allow Manual Runs", true);
    private readonly CheckBox _scheduled = Check("Allow Scheduled Runs", false);
    private readonly CheckBox _unattended = Check("Allow Unattended Runs", false);
    private readonly CheckBox _remote = Check("Allow Remote Runs", false);
    private readonly ComboBox _risk = new() { MinWidth = 120 };
    /// <summary>
    /// Valid days defaults to 30; max runs starts empty, which GrantAuthorization turns into a null
    /// limit.
    /// </summary>
    private readonly TextBox _validDays = Field("30", 80), _maxRuns = Field("", 100);
    private readonly TextBox _status = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 86, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Null until a profile is loaded or saved; GrantAuthorization refuses to run while it is null.
    /// </summary>
    private SignedTaskBindingProfileV1? _profile;
    /// <summary>
    /// Null until found by LoadExisting or granted; reset to null whenever a new profile is saved.
    /// </summary>
    private SignedTaskAuthorizationV1? _authorization;

    public SignedTaskBindingWindow(ElnoRaRepository repository, LocalLicenseDecisionSource license, SignedTaskPackageRecordV1 package)
    {
        _repository = repository;
        _license = license;
        _package = package;
        // Strict deserialization runs in the constructor, outside any button handler, so a
        // malformed definition makes construction throw instead of showing the error dialog.
        _definition = SignedProtocolJson.DeserializeStrict<PortableTaskDefinitionV1>(package.TaskDefinitionJson);
        _service = new SignedTaskAuthorizationService(repository);
        Title = "Signed Task Binding and Authorization";
        Width = 820; Height = 720; MinWidth = 680; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Build must come before LoadExisting, because LoadExisting writes saved values into the
        // text boxes that Build puts in _bindings.
        Content = Build();
        LoadExisting();
    }

    private UIElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(16) };
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        footer.Children.Add(_status);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(ActionButton("1. Save BindingProfile", SaveBinding));
        actions.Children.Add(ActionButton("2. Grant TaskAuthorization", GrantAuthorization));
        actions.Children.Add(ActionButton("Queue Manually", QueueManualRun));
        actions.Children.Add(ActionButton("Create Remote Registration", CreateRemoteRegistration));
        actions.Children.Add(ActionButton("Revoke Current Authorization", RevokeAuthorization));
        actions.Children.Add(ActionButton("Close", Close));
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = $"{_definition.DisplayName} / {_definition.TaskVersion}", FontSize = 18, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = $"PackageHash: {_package.PackageHash}\nLocal paths and Credential Targets are stored only in the local SQLite v24 database; they never enter the portable task, the remote registration, or Evidence.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });
        content.Children.Add(Section("Local ResourceSlot Bindings"));
        foreach (var slot in _definition.ResourceSlots)
        {
            var field = Field("", 520);
            _bindings[slot.Key] = field;
            content.Children.Add(Labeled($"{slot.Key} — {slot.Kind}/{slot.Access} — {slot.Description}", field));
            // A create approval checkbox appears only for a File or Directory slot that has Write
            // or ReadWrite access and a create policy other than "Never". A read-only directory or
            // a slot with policy "Never" gets no checkbox.
            if ((slot.Kind is "File" or "Directory") && slot.Access is "Write" or "ReadWrite" && slot.CreatePolicy != "Never")
            {
                var approval = Check($"Explicitly approve creating {slot.Key} when the binding is saved", false);
                _createApprovals[slot.Key] = approval;
                content.Children.Add(approval);
            }
        }
        content.Children.Add(Section("Local Authorization Scope"));
        var scopes = new WrapPanel();
        scopes.Children.Add(_manual);
        scopes.Children.Add(_scheduled);
        scopes.Children.Add(_unattended);
        scopes.Children.Add(_remote);
        content.Children.Add(scopes);
        // The license is checked once here to enable the remote checkbox. GrantAuthorization and
        // GateContext read the decision again, so a license change after the window opens is still
        // enforced.
        var decision = _license.GetCurrentDecision();
        _remote.IsEnabled = decision.AllowsFeature("remote_worker");
        if (!_remote.IsEnabled) _remote.ToolTip = "The current live license does not include remote_worker; remote authorization stays off.";
        _risk.ItemsSource = new[] { "Low", "Medium", "High", "Critical" };
        // Preselects the package's own risk level; if that string is not one of the four items,
        // nothing is selected and GrantAuthorization falls back to the package level.
        _risk.SelectedItem = _package.RiskLevel;
        var limits = new WrapPanel();
        limits.Children.Add(Labeled("Maximum Risk", _risk));
        limits.Children.Add(Labeled("Valid Days", _validDays));
        limits.Children.Add(Labeled("Maximum Runs (empty = unlimited)", _maxRuns));
        content.Children.Add(limits);
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return root;
    }

    private void LoadExisting()
    {
        var details = _license.GetStatusDetails();
        // Reuses only a profile made for this device ID and device key; profiles for the same
        // package from another device or key are ignored.
        _profile = _repository.ListSignedTaskBindingProfiles(_package.PackageHash).FirstOrDefault(item =>
            item.DeviceId == details.DeviceId && item.DeviceKeyId == _license.DeviceKeyId);
        if (_profile is not null)
        {
            // Stored values whose key is not a slot in the current definition are skipped rather
            // than added as new fields.
            foreach (var (key, value) in _repository.GetSignedTaskBindingLocalValues(_profile.BindingProfileId))
                if (_bindings.TryGetValue(key, out var field)) field.Text = value;
        }
        // Only an authorization tied to the loaded profile is picked up; without a profile this is
        // always null.
        _authorization = _repository.ListSignedTaskAuthorizations(_package.PackageHash)
            .FirstOrDefault(item => _profile is not null && item.BindingProfileId == _profile.BindingProfileId);
        ShowStatus("Existing local records were loaded.", "BINDING_RECORDS_LOADED");
    }

    private void SaveBinding()
    {
        var details = _license.GetStatusDetails();
        if (string.IsNullOrWhiteSpace(details.DeviceId))
            throw new SignedProtocolException("TASK_AUTHORIZATION_REQUIRED", "The live license did not provide a DeviceId, so a device binding cannot be created.");
        _profile = _service.CreateBindingProfile(new SignedTaskBindingDraftV1
        {
            PackageHash = _package.PackageHash,
            DeviceId = details.DeviceId,
            DeviceKeyId = _license.DeviceKeyId,
            LocalValues = _bindings.ToDictionary(item => item.Key, item => item.Value.Text.Trim(), StringComparer.Ordinal),
            ApprovedCreateSlots = new HashSet<string>(_createApprovals.Where(item => item.Value.IsChecked == true).Select(item => item.Key), StringComparer.Ordinal)
        }, DateTimeOffset.UtcNow);
        // A new profile makes the loaded authorization stale, because it points at the previous
        // profile, so the user must grant again.
        _authorization = null;
        ShowStatus("The BindingProfile was saved after path, permission, content, volume, and reparse point checks.", _profile.ValidationCode);
    }

    private void GrantAuthorization()
    {
        if (_profile is null)
            throw new SignedProtocolException("TASK_BINDING_REQUIRED", "Save the BindingProfile first.");
        // For example "30" gives 30 days, while "0", "400" or "abc" throws, and the error dialog
        // shows the message.
        if (!int.TryParse(_validDays.Text.Trim(), out var days) || days is < 1 or > 365) throw new ArgumentException("Valid days must be between 1 and 365.");
        int? runs = null;
        // Blank or whitespace means no run limit; otherwise the value must be 1 to 1,000,000.
        if (!string.IsNullOrWhiteSpace(_maxRuns.Text))
        {
            if (!int.TryParse(_maxRuns.Text.Trim(), out var value) || value is < 1 or > 1000000)
                throw new ArgumentException("Maximum runs must be empty or between 1 and 1000000.");
            runs = value;
        }
        var now = DateTimeOffset.UtcNow;
        var decision = _license.GetCurrentDecision();
        var remoteAllowed = decision.AllowsFeature("remote_worker");
        _authorization = _service.GrantAuthorization(new SignedTaskAuthorizationGrantV1
        {
            BindingProfileId = _profile.BindingProfileId,
            MaximumRiskLevel = _risk.SelectedItem as string ?? _package.RiskLevel,
            ManualAllowed = _manual.IsChecked == true,
            ScheduledAllowed = _scheduled.IsChecked == true,
            UnattendedAllowed = _unattended.IsChecked == true,
            RemoteAllowed = _remote.IsChecked == true,
            ValidFromUtc = now.AddMinutes(-1),
            ValidUntilUtc = now.AddDays(days),
            MaxRuns = runs,
            CreatedBy = "desktop-interactive-user",
            LicenseAllowsExecution = decision.CanExecuteRequestedTask && (_remote.IsChecked != true || remoteAllowed)
        }, now);
        ShowStatus("The TaskAuthorization was granted against exact Package/TaskDefinition/BindingProfile hashes.", "TASK_AUTHORIZATION_GRANTED");
    }

    private void QueueManualRun()
    {
        if (_authorization is null)
            throw new SignedProtocolException("TASK_AUTHORIZATION_REQUIRED", "Grant the TaskAuthorization first.");
        // The service returns the new job ID; the manual scope is checked against the current
        // license through GateContext.
        var jobId = _service.QueueAuthorizedTask(_authorization.AuthorizationId, GateContext(SignedTaskExecutionScope.Manual));
        ShowStatus($"One authorized run was created atomically: {jobId:D}. The Worker still re-checks before launch and before a successful submission.", "TASK_AUTHORIZATION_RUN_CONSUMED");
    }

    private void CreateRemoteRegistration()
    {
        if (_authorization is null)
            throw new SignedProtocolException("TASK_AUTHORIZATION_REQUIRED", "Grant the TaskAuthorization first.");
        var registration = _service.CreateRemoteTaskRegistration(_authorization.AuthorizationId, GateContext(SignedTaskExecutionScope.Remote),
            bytes => _license.SignDeviceProofInput(bytes.Span), DateTimeOffset.UtcNow);
        ShowStatus($"A device-signed, redacted remote registration was created: {registration.Payload.RegistrationId}. No business files were uploaded.", registration.Payload.ReasonCode);
    }

    private void RevokeAuthorization()
    {
        if (_authorization is null)
            throw new SignedProtocolException("TASK_AUTHORIZATION_REQUIRED", "There is no TaskAuthorization available to revoke.");
        // The field keeps the same authorization afterwards, so the status line still shows its
        // ID.
        _service.RevokeAuthorization(_authorization.AuthorizationId, "Desktop interactive user explicitly revoked authorization.", DateTimeOffset.UtcNow);
        ShowStatus("An immutable Revoked event was appended to the TaskAuthorization.", "TASK_AUTHORIZATION_REVOKED");
    }

    private SignedTaskAuthorizationGateContextV1 GateContext(SignedTaskExecutionScope scope)
    {
        var details = _license.GetStatusDetails();
        var decision = details.Decision;
        // Only the remote scope needs remote_worker. For example, a license without that feature
        // still gives scopeAllowed = true for Manual, but false for Remote.
        var scopeAllowed = scope != SignedTaskExecutionScope.Remote || decision.AllowsFeature("remote_worker");
        return new SignedTaskAuthorizationGateContextV1
        {
            DeviceId = details.DeviceId,
            DeviceKeyId = _license.DeviceKeyId,
            LicenseAllowsExecution = decision.CanExecuteRequestedTask && scopeAllowed,
            RequestedScope = scope,
            NowUtc = DateTimeOffset.UtcNow
        };
    }

    private void ShowStatus(string message, string code)
    {
        // Shows PENDING where no profile or authorization exists yet, so the status line always
        // has both lines.
        var profileHash = _profile?.BindingProfileHash ?? "PENDING";
        var authorizationId = _authorization?.AuthorizationId ?? "PENDING";
        // Only the message goes through the redactor; the code and the hash and ID lines are
        // written as they are.
        _status.Text = $"{code}\n{SecretRedactor.Redact(message)}\n" +
                       $"BindingProfileHash: {profileHash}\nAuthorizationId: {authorizationId}";
    }

    private static TextBlock Section(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };
    private static TextBox Field(string value, double minimumWidth) => new() { Text = value, MinWidth = minimumWidth, Margin = new Thickness(0, 0, 8, 4) };
    private static CheckBox Check(string text, bool selected) => new() { Content = text, IsChecked = selected, Margin = new Thickness(0, 2, 12, 6), VerticalAlignment = VerticalAlignment.Center };
    private static StackPanel Labeled(string label, Control control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
        panel.Children.Add(control);
        return panel;
    }
    private static Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 6) };
        // Every action runs inside this handler, so a thrown exception shows its redacted message
        // in a dialog and the window stays open. Fields assigned after the failing call keep their
        // previous values.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(SecretRedactor.Redact(ex.Message), "Signed Task Binding and Authorization", MessageBoxButton.OK, MessageBoxImage.Error); } };
        return button;
    }
}
