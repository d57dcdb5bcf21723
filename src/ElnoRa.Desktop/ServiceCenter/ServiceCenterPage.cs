using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop.ServiceCenter;

/// <summary>
/// The Service Center page: the license snapshot the service would see, the local request form sent through
/// <see cref="IServiceCenterRequestSender"/>, and the license reminder shown when the main window opens.
/// </summary>
public sealed class ServiceCenterPage : IDisposable
{
    private readonly LicenseSnapshotAdapter _snapshots;
    private readonly ServiceCenterReminderStateStore _reminders;
    /// <summary>
    /// The sender is created on the first send, not at construction.
    /// </summary>
    private readonly Func<IServiceCenterRequestSender> _createSender;
    private readonly CancellationTokenSource _closing = new();
    private IServiceCenterRequestSender? _sender;
    private readonly TextBlock _licenseStatus = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _licenseDetails = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
    private readonly ComboBox _requestType = new()
    {
        ItemsSource = ServiceCenterLocalRequestPolicy.RequestTypes, DisplayMemberPath = "Value", SelectedValuePath = "Key",
        SelectedValue = ServiceCenterRequestTypes.PurchaseInterest
    };
    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _whatsApp = new();
    private readonly TextBox _phone = new();
    private readonly TextBox _company = new();
    private readonly TextBox _appointment = new();
    private readonly TextBox _environment = new() { AcceptsReturn = true, Height = 60, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _note = new() { AcceptsReturn = true, Height = 100, TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _includeLicense = new() { Content = "Include the license snapshot shown above (masked license ID)", Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox _remoteBoundary = new() { Content = "Remote assistance only books an appointment; no control software is started", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _privacy = new() { Content = "I confirm the previewed content, including my contact details, is sent to the ElnoRa service system", Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBox _preview = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button _send = new() { Content = "Send request", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 10, 0, 0) };

    /// <summary>
    /// The license text is filled once here so the page shows it before any preview or reminder.
    /// </summary>
    public ServiceCenterPage(ElnoRaPaths paths, LocalLicenseDecisionSource license, string clientVersion)
    {
        _snapshots = new LicenseSnapshotAdapter(license, clientVersion);
        _reminders = new ServiceCenterReminderStateStore(paths);
        _createSender = () => new ServiceCenterCloudRequestClient(license, clientVersion);
        Content = Build();
        RefreshLicense();
    }

    public UIElement Content { get; }

    /// <summary>Shows the license reminder the policy asks for now, once per threshold, and records that it was shown.</summary>
    public void ShowLicenseReminder(Window owner)
    {
        // This also updates the license text on the page.
        var snapshot = RefreshLicense();
        var decision = LicenseReminderPolicy.Evaluate(snapshot, _reminders.Load(), DateTimeOffset.UtcNow);
        // The state is saved before the modal box opens. The reminder then counts as shown even if
        // the app closes while the box is open.
        if (decision.StateChanged) _reminders.Save(decision.NextState);
        if (decision.ShouldShow)
            MessageBox.Show(owner, decision.Message, "ElnoRa license reminder", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Dispose()
    {
        // Cancel first, so a send still awaiting sees the closing token and its cancellation is
        // swallowed. The sender is disposed only if it was created and is disposable.
        _closing.Cancel();
        (_sender as IDisposable)?.Dispose();
        _closing.Dispose();
    }

    private LicenseSnapshot RefreshLicense()
    {
        var snapshot = _snapshots.Capture();
        _licenseStatus.Text = $"License: {LicenseSnapshotAdapter.StatusText(snapshot)}";
        // Expiry shows as a local date, or "—" when there is none. The days-left part appears only
        // when `RemainingDays` has a value.
        _licenseDetails.Text = $"Plan: {snapshot.PlanName}; license ID: {snapshot.MaskedLicenseId}; " +
                               $"expires: {snapshot.ExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—"}" +
                               (snapshot.RemainingDays is { } days ? $" ({days} days left)" : "") + "; client " + snapshot.ClientVersion;
        return snapshot;
    }

    private UIElement Build()
    {
        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 760 };
        panel.Children.Add(_licenseStatus);
        panel.Children.Add(_licenseDetails);
        Add(panel, "Request type", _requestType);
        Add(panel, "Contact name", _name);
        Add(panel, "Email", _email);
        Add(panel, "WhatsApp", _whatsApp);
        Add(panel, "Phone", _phone);
        Add(panel, "Company or team", _company);
        Add(panel, "Preferred appointment time (remote assistance)", _appointment);
        Add(panel, "Environment details", _environment);
        Add(panel, "Notes", _note);
        panel.Children.Add(_includeLicense);
        panel.Children.Add(_remoteBoundary);
        panel.Children.Add(_privacy);
        var preview = new Button { Content = "Preview", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0) };
        // Preview only prepares the request and shows its body. Nothing is sent.
        preview.Click += (_, _) => Prepare();
        _send.Click += async (_, _) => await SendAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(preview);
        buttons.Children.Add(_send);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBlock { Text = ServiceCenterLocalRequestPolicy.NativeSubmissionPrivacyDisclosure, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6), Foreground = System.Windows.Media.Brushes.DimGray });
        panel.Children.Add(_preview);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// The license snapshot is recaptured on every call. A draft the policy rejects with
    /// `InvalidOperationException` shows its message and yields null. With no type selected, the
    /// request falls back to PurchaseInterest.
    /// </summary>
    private PreparedServiceCenterRequest? Prepare()
    {
        try
        {
            var request = ServiceCenterLocalRequestPolicy.Prepare(new ServiceCenterRequestDraft
            {
                RequestType = _requestType.SelectedValue as string ?? ServiceCenterRequestTypes.PurchaseInterest,
                Name = _name.Text,
                Email = _email.Text,
                WhatsApp = _whatsApp.Text,
                Phone = _phone.Text,
                Company = _company.Text,
                AppointmentTime = _appointment.Text,
                Environment = _environment.Text,
                Note = _note.Text,
                RemoteBoundaryAccepted = _remoteBoundary.IsChecked == true,
                IncludeLicenseSnapshot = _includeLicense.IsChecked == true,
                PrivacyAccepted = _privacy.IsChecked == true
            }, RefreshLicense(), DateTimeOffset.UtcNow);
            _preview.Text = request.Body;
            return request;
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, "ElnoRa Service Center", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private async Task SendAsync()
    {
        // The request is prepared again from the current fields, so it can differ from an earlier
        // preview if fields were edited since.
        if (Prepare() is not { } request) return;
        // Disabled while awaiting so one click cannot send twice.
        _send.IsEnabled = false;
        try
        {
            _sender ??= _createSender();
            var receipt = await _sender.SendAsync(request, _closing.Token);
            MessageBox.Show($"The request was received. Request number: {receipt.RequestNumber}", "ElnoRa Service Center",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Only the note is cleared. Contact fields stay filled for the next request.
            _note.Clear();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (ServiceCenterDeliveryException exception)
        {
            MessageBox.Show($"The request was not delivered ({exception.ErrorCode})." +
                            (exception.Retryable ? " Try again later." : ""), "ElnoRa Service Center", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or InvalidOperationException or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            // The message is redacted before display, as exception text may carry secret values.
            MessageBox.Show(SecretRedactor.Redact(exception.Message), "ElnoRa Service Center", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Once the page is closing, the button stays disabled.
            if (!_closing.IsCancellationRequested) _send.IsEnabled = true;
        }
    }

    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
        panel.Children.Add(field);
    }
}
