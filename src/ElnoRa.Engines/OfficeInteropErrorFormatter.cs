/*
 * Turns an exception from Office automation into a short diagnostic string. Reflection invocation
 * wrappers are peeled off first. COM failures are reported by HRESULT with a fixed English
 * summary. Other messages pass through SecretRedactor and are replaced by a generic line when they
 * contain CJK ideographs.
 */
using System.Runtime.InteropServices;
using ElnoRa.Core;

namespace ElnoRa.Engines;

internal static class OfficeInteropErrorFormatter
{
    internal static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The loop stops at the first exception that is not a TargetInvocationException, or at a
        // wrapper with no inner exception, so a late-bound call's failure is described by the
        // exception it wrapped.
        var value = Unwrap(exception);
        if (value is COMException com)
        {
            // HResult prints as eight uppercase hex digits, e.g. "COM 0x800A03EC: Microsoft Excel
            // rejected..."; the COM message text itself is not included.
            return $"COM 0x{com.HResult:X8}: {ComSummary(com.HResult)}";
        }

        var message = SecretRedactor.Redact(value.Message);
        // Redaction runs before the CJK check, so the check sees redacted text; a localized
        // message is reduced to the exception type name and a fixed sentence.
        return ContainsCjk(message) ? $"{value.GetType().Name}: the system reported a localized error." : message;
    }

    static Exception Unwrap(Exception exception)
    {
        var value = exception;
        while (value is System.Reflection.TargetInvocationException && value.InnerException is not null)
        {
            value = value.InnerException;
        }

        return value;
    }

    /// <summary>
    /// Any HRESULT not listed falls back to the generic sentence; unchecked casts let HRESULTs
    /// above int.MaxValue be written as hex literals.
    /// </summary>
    static string ComSummary(int hresult) => hresult switch
    {
        unchecked((int)0x80010001) => "The Office application is busy and rejected the automation call.",
        unchecked((int)0x80010108) => "The Office automation connection was disconnected.",
        unchecked((int)0x80020009) => "The Office automation server rejected the requested operation.",
        unchecked((int)0x800706BA) => "The Office automation process is unavailable.",
        unchecked((int)0x800A03EC) => "Microsoft Excel rejected the requested operation.",
        unchecked((int)0x800AC472) => "Microsoft Excel is busy and rejected the automation call.",
        _ => "The Office automation call failed.",
    };

    /// <summary>
    ///     Detects CJK ideographs in a diagnostic message.
    /// </summary>
    static bool ContainsCjk(string value)
        => value.Any(static character =>
            character is >= '\u3400' and <= '\u4dbf' or >= '\u4e00' and <= '\u9fff' or >= '\uf900' and <= '\ufaff');
}
