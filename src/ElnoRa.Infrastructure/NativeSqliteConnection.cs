/*
 * Wraps a single SQLite database handle reached by P/Invoke to winsqlite3.dll, which is redirected
 * to libsqlite3.so.0 on non-Windows systems. The constructor opens or creates the file. Execute
 * and Query run SQL text through sqlite3_exec, with Query collecting each row as strings. BackupTo
 * copies the live database into a new file with SQLite's online backup API. All three take the
 * same lock, so calls on one instance run one at a time, and Dispose closes the handle once.
 */
using System.Runtime.InteropServices;

namespace ElnoRa.Infrastructure;

/// <summary>
/// 使用 Windows 随系统提供的稳定 SQLite C API（winsqlite3.dll），无需第三方数据库包。
/// </summary>
internal sealed class NativeSqliteConnection : IDisposable
{
    /// <summary>
    /// These result codes and open flags mirror the SQLite C API values.
    /// </summary>
    private const int SqliteOk = 0;
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;
    private const int SqliteDone = 101;
    private const int OpenReadWrite = 0x2;
    private const int OpenCreate = 0x4;
    private const int OpenFullMutex = 0x0001_0000;
    /// <summary>
    /// With 50 retries and a 100 ms pause each, a busy or locked source adds at most about 5
    /// seconds of sleeping before the backup gives up.
    /// </summary>
    private const int BackupBusyRetryCount = 50;
    private static readonly TimeSpan BackupBusyRetryDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// This is zero after Dispose or after a failed open; ErrorMessage then reports "unknown".
    /// </summary>
    private nint _database;
    private readonly object _gate = new();

    /// <summary>
    /// The resolver handles only the winsqlite3.dll name. If libsqlite3.so.0 cannot be loaded it
    /// returns zero, which lets the runtime fall back to its default probing.
    /// </summary>
    static NativeSqliteConnection()
    {
        if (!OperatingSystem.IsWindows())
        {
            NativeLibrary.SetDllImportResolver(
                typeof(NativeSqliteConnection).Assembly,
                static (name, _, _) => name == "winsqlite3.dll" && NativeLibrary.TryLoad("libsqlite3.so.0", out var handle) ? handle : nint.Zero);
        }
    }

    /// <summary>
    /// Creates the parent directory first. On a failed open, the message is read from the handle
    /// before Dispose closes whatever handle the open left behind.
    /// </summary>
    public NativeSqliteConnection(string path)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var result = sqlite3_open_v2(
            fullPath,
            out _database,
            OpenReadWrite | OpenCreate | OpenFullMutex,
            nint.Zero);
        if (result != SqliteOk)
        {
            var message = ErrorMessage();
            Dispose();
            throw new InvalidOperationException($"SQLite open failed ({result}): {message}");
        }
    }

    public void Execute(string sql)
    {
        lock (_gate)
        {
            ExecuteCore(sql, null);
        }
    }

    /// <summary>
    /// The callback runs once per result row. It reads the column-name and value pointer arrays and
    /// stores NULL values as null, with every other value as text. Column names ignore case, so a
    /// later column with the same name overwrites an earlier one in the row.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string?>> Query(string sql)
    {
        lock (_gate)
        {
            var rows = new List<IReadOnlyDictionary<string, string?>>();
            SqliteCallback callback = (_, count, values, names) =>
            {
                var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < count; index++)
                {
                    var namePointer = Marshal.ReadIntPtr(names, index * nint.Size);
                    var valuePointer = Marshal.ReadIntPtr(values, index * nint.Size);
                    var name = Marshal.PtrToStringUTF8(namePointer) ?? $"column{index}";
                    row[name] = valuePointer == nint.Zero
                        ? null
                        : Marshal.PtrToStringUTF8(valuePointer);
                }

                rows.Add(row);
                return SqliteOk;
            };
            ExecuteCore(sql, callback);
            // The native call holds only a function pointer to the delegate, so it is kept
            // reachable until sqlite3_exec has returned.
            GC.KeepAlive(callback);
            return rows;
        }
    }

    /// <summary>
    /// Refuses to overwrite an existing file. A step count of -1 asks to copy all remaining pages.
    /// Busy or locked results are retried after a pause, and any other code that is not OK ends the
    /// loop.
    /// </summary>
    public void BackupTo(string path)
    {
        lock (_gate)
        {
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            if (File.Exists(fullPath))
            {
                throw new IOException("SQLite backup already exists: " + fullPath);
            }

            nint destination = nint.Zero;
            nint backup = nint.Zero;
            var completed = false;
            try
            {
                var openResult = sqlite3_open_v2(
                    fullPath,
                    out destination,
                    OpenReadWrite | OpenCreate | OpenFullMutex,
                    nint.Zero);
                if (openResult != SqliteOk)
                {
                    throw new InvalidOperationException($"SQLite backup open failed ({openResult}): {ErrorMessage(destination)}");
                }
                backup = sqlite3_backup_init(destination, "main", _database, "main");
                if (backup == nint.Zero)
                {
                    throw new InvalidOperationException("SQLite backup initialization failed: " + ErrorMessage(destination));
                }

                int step;
                var busyOrLocked = 0;
                do
                {
                    step = sqlite3_backup_step(backup, -1);
                    if (step == SqliteBusy || step == SqliteLocked)
                    {
                        // Because of the post-increment, the first 50 busy results each sleep and
                        // the 51st breaks out with that code.
                        if (busyOrLocked++ >= BackupBusyRetryCount)
                        {
                            break;
                        }
                        Thread.Sleep(BackupBusyRetryDelay);
                    }
                } while (step == SqliteOk || step == SqliteBusy || step == SqliteLocked);
                var finish = sqlite3_backup_finish(backup);
                backup = nint.Zero;
                if (step != SqliteDone || finish != SqliteOk)
                {
                    // Reports the step code unless the step reached done, in which case the
                    // failing finish code is reported.
                    var result = step == SqliteDone ? finish : step;
                    throw new InvalidOperationException($"SQLite backup failed ({result}): {ErrorMessage(destination)}");
                }
                completed = true;
            }
            finally
            {
                if (backup != nint.Zero)
                {
                    sqlite3_backup_finish(backup);
                }
                if (destination != nint.Zero)
                {
                    sqlite3_close_v2(destination);
                }
                // On any failure the partly written destination is deleted after its handle is
                // closed; errors from that delete are ignored.
                if (!completed)
                {
                    try { File.Delete(fullPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>
    /// Prefers the error string allocated by sqlite3_exec, which must be released with
    /// sqlite3_free. Otherwise it falls back to the connection's last error message.
    /// </summary>
    private void ExecuteCore(string sql, SqliteCallback? callback)
    {
        var result = sqlite3_exec(_database, sql, callback, nint.Zero, out var error);
        if (result == SqliteOk)
        {
            return;
        }
        var message = error != nint.Zero
            ? Marshal.PtrToStringUTF8(error) ?? ErrorMessage()
            : ErrorMessage();
        if (error != nint.Zero)
        {
            sqlite3_free(error);
        }
        throw new InvalidOperationException($"SQLite execution failed ({result}): {message}");
    }

    private string ErrorMessage()
    {
        return ErrorMessage(_database);
    }

    private static string ErrorMessage(nint database)
    {
        return database == nint.Zero ? "unknown" : Marshal.PtrToStringUTF8(sqlite3_errmsg(database)) ?? "unknown";
    }

    /// <summary>
    /// Interlocked.Exchange clears the field first, so repeated or concurrent Dispose calls close
    /// the handle at most once.
    /// </summary>
    public void Dispose()
    {
        var database = Interlocked.Exchange(ref _database, nint.Zero);
        if (database != nint.Zero)
        {
            sqlite3_close_v2(database);
        }
    }

    /// <summary>
    /// Matches the C callback signature; returning anything other than SqliteOk would make
    /// sqlite3_exec abort the statement.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SqliteCallback(nint state, int count, nint values, nint names);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filename,
        out nint database,
        int flags,
        nint vfs);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close_v2(nint database);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sqlite3_errmsg(nint database);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_exec(
        nint database,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
        SqliteCallback? callback,
        nint state,
        out nint error);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3_free(nint pointer);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sqlite3_backup_init(
        nint destinationDatabase,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string destinationName,
        nint sourceDatabase,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sourceName);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_step(nint backup, int pageCount);

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_finish(nint backup);
}
