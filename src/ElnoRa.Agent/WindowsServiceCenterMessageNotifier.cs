/*
 * Combines a batch of service-centre messages into one caption and one body, then shows them with
 * the Win32 MessageBoxW call on a new background thread, so Notify returns without waiting for the
 * user to close the box.
 */
using System.Runtime.InteropServices;
using ElnoRa.Core;

namespace ElnoRa.Agent;

/// <summary>Shows service-centre messages in a topmost Windows message box on its own thread.</summary>
public sealed class WindowsServiceCenterMessageNotifier : IServiceCenterMessageNotifier
{
    private const uint MessageBoxOk = 0x00000000;
    private const uint MessageBoxIconInformation = 0x00000040;
    private const uint MessageBoxSetForeground = 0x00010000;
    private const uint MessageBoxTopmost = 0x00040000;

    public void Notify(IReadOnlyList<ServiceCenterMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0)
        {
            return;
        }
        // One message supplies its own title as the caption; several give a count instead, e.g.
        // three messages give "ElnoRa: 3 new messages", while the body still lists every title and
        // body, separated by blank lines.
        var title = messages.Count == 1 ? messages[0].Title : $"ElnoRa: {messages.Count} new messages";
        var body = string.Join(
            Environment.NewLine + Environment.NewLine,
            messages.Select(item => item.Title + Environment.NewLine + item.Body));
        // A background thread does not keep the process alive, and the combined flags ask for an
        // OK button, an information icon and a topmost box brought to the foreground.
        var thread = new Thread(() => MessageBoxW(
            IntPtr.Zero,
            body,
            title,
            MessageBoxOk | MessageBoxIconInformation | MessageBoxSetForeground | MessageBoxTopmost))
        {
            IsBackground = true,
            Name = "ElnoRa service-centre message"
        };
        thread.Start();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
