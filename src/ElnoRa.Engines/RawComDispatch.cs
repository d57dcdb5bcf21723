/*
 * Calls members of a COM object by name through IDispatch directly. Each Get, Set or Call resolves
 * the name with GetIDsOfNames, marshals the arguments into a native VARIANT array and invokes the
 * member. Any COM object in the result is wrapped in a new RawComDispatch, so chained calls stay
 * on this path. Native memory for names and arguments is allocated and freed within each call.
 * Progress can be appended to a file named by ELNORA_RAW_COM_TRACE.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ElnoRa.Engines;

sealed class RawComDispatch : IDisposable
{
    /// <summary>
    /// These are the standard DISPATCH_METHOD, DISPATCH_PROPERTYGET and DISPATCH_PROPERTYPUT flag
    /// bits and the DISPID_PROPERTYPUT id.
    /// </summary>
    const ushort DispatchMethod = 1;
    const ushort DispatchPropertyGet = 2;
    const ushort DispatchPropertyPut = 4;
    const int DispatchIdPropertyPut = -3;
    /// <summary>
    /// Size of a native VARIANT is 24 bytes in a 64-bit process and 16 in a 32-bit one; it is the
    /// stride through the argument array.
    /// </summary>
    static int VariantSize => IntPtr.Size == 8 ? 24 : 16;

    /// <summary>
    /// Null after Dispose, which makes InvokeCore throw ObjectDisposedException.
    /// </summary>
    IDispatch? _dispatch;

    RawComDispatch(IDispatch dispatch)
    {
        _dispatch = dispatch;
    }

    /// <summary>
    /// Null and already-wrapped values return unchanged and plain values pass through. Any other
    /// COM object is cast to IDispatch, so one without that interface throws InvalidCastException.
    /// </summary>
    public static object Wrap(object value)
    {
        if (value is null || value is RawComDispatch)
        {
            return value;
        }

        return Marshal.IsComObject(value) ? new RawComDispatch((IDispatch)value) : value;
    }

    /// <summary>
    /// Method and property-get flags are combined, so a name works whether the server exposes it as
    /// a property or as a method.
    /// </summary>
    public object Get(string name, params object[] arguments)
    {
        return InvokeCore(name, DispatchMethod | DispatchPropertyGet, arguments, propertyPut: false);
    }

    /// <summary>
    /// The value is the only argument, and any result is discarded.
    /// </summary>
    public void Set(string name, object value)
    {
        InvokeCore(name, DispatchPropertyPut, [value], propertyPut: true);
    }

    public object Call(string name, params object[] arguments)
    {
        return InvokeCore(name, DispatchMethod, arguments, propertyPut: false);
    }

    object InvokeCore(
        string name,
        ushort flags,
        IReadOnlyList<object> arguments,
        bool propertyPut)
    {
        // The name is resolved again on every call; dispatch IDs are not cached.
        var dispatch = _dispatch ?? throw new ObjectDisposedException(nameof(RawComDispatch));
        var dispatchId = ResolveName(dispatch, name);
        TraceEvent($"BEGIN name={name}; dispid=0x{dispatchId:X8}; "
            + $"flags=0x{flags:X}; args={arguments.Count}");
        nint rawArguments = 0;
        nint namedArguments = 0;
        var preparedArguments = 0;
        try
        {
            // IDispatch takes arguments in reverse order. For example, Call("Run", a, b) stores b
            // at offset 0 and a at offset VariantSize. Wrapped arguments are turned back into
            // their IDispatch first.
            if (arguments.Count > 0)
            {
                rawArguments = Marshal.AllocCoTaskMem(VariantSize * arguments.Count);
                for (var index = 0; index < arguments.Count; index++)
                {
                    var argument = Unwrap(arguments[arguments.Count - index - 1]);
                    var target = rawArguments + index * VariantSize;
                    Marshal.GetNativeVariantForObject(argument, target);
                    // Only VARIANTs actually written are counted, so if a conversion throws
                    // partway, the finally block clears just those.
                    preparedArguments++;
                }
            }

            // A property put must mark its value as the named argument DISPID_PROPERTYPUT.
            if (propertyPut)
            {
                namedArguments = Marshal.AllocCoTaskMem(sizeof(int));
                Marshal.WriteInt32(namedArguments, DispatchIdPropertyPut);
            }

            var parameters = new DispatchParameters
            {
                Arguments = rawArguments,
                NamedArgumentIds = namedArguments,
                ArgumentCount = checked((uint)arguments.Count),
                NamedArgumentCount = propertyPut ? 1u : 0u
            };
            // The interface id must be IID_NULL, and locale 0 selects the default.
            var interfaceId = Guid.Empty;
            var exception = new System.Runtime.InteropServices.ComTypes.EXCEPINFO();
            var result = dispatch.Invoke(
                dispatchId,
                ref interfaceId,
                0,
                flags,
                ref parameters,
                out var value,
                ref exception,
                out var argumentError);
            TraceEvent($"INVOKED name={name}; result=0x{result:X8}; "
                + $"prepared={preparedArguments}");
            // A negative HRESULT is a failure. The server's EXCEPINFO description is preferred;
            // otherwise the message names the member, dispatch ID, flags and the argument index
            // reported by Invoke. The COMException carries the HRESULT.
            if (result < 0)
            {
                var description = string.IsNullOrWhiteSpace(exception.bstrDescription)
                    ? $"IDispatch call to {name} failed; "
                        + $"DispID=0x{dispatchId:X8}; "
                        + $"Flags=0x{flags:X}; "
                        + $"argument index {argumentError}."
                    : exception.bstrDescription;
                throw new COMException(description, result);
            }

            // Returned COM objects are always wrapped, so callers never receive a bare IDispatch
            // from this class.
            var wrapped = Wrap(value);
            TraceEvent($"WRAPPED name={name}; com={wrapped is RawComDispatch}");
            return wrapped;
        }
        finally
        {
            TraceEvent($"CLEAR_BEGIN name={name}; prepared={preparedArguments}; "
                + $"variantSize={VariantSize}");
            // This runs on success and on failure. Each written VARIANT is cleared before the
            // block is freed, which releases the strings and interface references it holds.
            for (var index = 0; index < preparedArguments; index++)
            {
                VariantClear(rawArguments + index * VariantSize);
            }

            if (rawArguments != 0)
            {
                Marshal.FreeCoTaskMem(rawArguments);
            }

            if (namedArguments != 0)
            {
                Marshal.FreeCoTaskMem(namedArguments);
            }

            TraceEvent($"END name={name}");
        }
    }

    /// <summary>
    /// Resolves one name through a single-entry native array of string pointers; the id slot is
    /// preset to -1 (DISPID_UNKNOWN).
    /// </summary>
    static int ResolveName(IDispatch dispatch, string name)
    {
        var interfaceId = Guid.Empty;
        nint unicodeName = 0;
        nint names = 0;
        nint dispatchIds = 0;
        try
        {
            unicodeName = Marshal.StringToCoTaskMemUni(name);
            names = Marshal.AllocCoTaskMem(IntPtr.Size);
            Marshal.WriteIntPtr(names, unicodeName);
            dispatchIds = Marshal.AllocCoTaskMem(sizeof(int));
            Marshal.WriteInt32(dispatchIds, -1);

            const int LocaleSystemDefault = 0;
            var result = dispatch.GetIDsOfNames(
                ref interfaceId,
                names,
                1,
                LocaleSystemDefault,
                dispatchIds);
            // Failure throws with the HRESULT, e.g. DISP_E_UNKNOWNNAME for a member the object
            // lacks.
            if (result < 0)
            {
                throw new COMException($"IDispatch cannot resolve member \"{name}\".", result);
            }

            return Marshal.ReadInt32(dispatchIds);
        }
        finally
        {
            // Each pointer is checked before freeing because an exception can stop allocation
            // partway.
            if (dispatchIds != 0)
            {
                Marshal.FreeCoTaskMem(dispatchIds);
            }

            if (names != 0)
            {
                Marshal.FreeCoTaskMem(names);
            }

            if (unicodeName != 0)
            {
                Marshal.FreeCoTaskMem(unicodeName);
            }
        }
    }

    /// <summary>
    /// Only drops the IDispatch reference atomically; after that, Get, Set and Call throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _dispatch, null);
        GC.SuppressFinalize(this);
    }

    static object Unwrap(object value)
    {
        // A disposed wrapper yields null here.
        return value is RawComDispatch dispatch ? dispatch._dispatch! : value;
    }

    internal static void TraceEvent(string message)
    {
        // The variable is read on each event, so tracing can be switched on or off while running.
        // Lines carry an ISO 8601 UTC timestamp, are written as UTF-8 without a BOM, and IO or
        // permission errors are swallowed.
        var path = Environment.GetEnvironmentVariable("ELNORA_RAW_COM_TRACE") ?? "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.AppendAllText(
                path,
                $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}",
                new UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    [DllImport("oleaut32.dll")]
    static extern int VariantClear(nint variant);

    /// <summary>
    /// Mirrors the native DISPPARAMS, so the field order must stay as declared.
    /// </summary>
    struct DispatchParameters
    {
        public nint Arguments;
        public nint NamedArgumentIds;
        public uint ArgumentCount;
        public uint NamedArgumentCount;
    }

    /// <summary>
    /// The standard IDispatch IID, declared as IUnknown-based, so these methods must keep their
    /// vtable order. PreserveSig returns HRESULTs instead of throwing, and the callers check them.
    /// </summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDispatch
    {
        [PreserveSig]
        int GetTypeInfoCount(out uint count);

        [PreserveSig]
        int GetTypeInfo(
            uint typeInfo,
            uint localeId,
            out nint information);

        [PreserveSig]
        int GetIDsOfNames(
            ref Guid interfaceId,
            nint names,
            uint nameCount,
            uint localeId,
            nint dispatchIds);

        /// <summary>
        /// The result receives the returned VARIANT as a managed object; argumentError gives the
        /// index of the argument that caused a type or parameter error.
        /// </summary>
        [PreserveSig]
        int Invoke(
            int dispatchId,
            ref Guid interfaceId,
            uint localeId,
            ushort flags,
            ref DispatchParameters parameters,
            [MarshalAs(UnmanagedType.Struct)] out object result,
            ref System.Runtime.InteropServices.ComTypes.EXCEPINFO exception,
            out uint argumentError);
    }
}
