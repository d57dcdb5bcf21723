/*
 * Checks external dependencies from a specification list. Only the "acrobat-ole" id is tested, by
 * creating its COM class on a dedicated single-threaded apartment thread with a five-second limit.
 * Results are returned in input order.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Infrastructure.Windows;

public sealed class WindowsDependencyProbe : IDependencyProbe
{
    private const string ProgId = "AcroExch.PDDoc";

    public IReadOnlyList<DependencyStatus> Inspect(IReadOnlyList<DependencySpec> dependencies)
    {
        return dependencies.Select(dependency =>
        {
            // Ids other than "acrobat-ole" are not checked. A required one is reported as not
            // installed, and an optional one is reported as satisfied, because installed is set to
            // !Required.
            if (!dependency.Id.Equals("acrobat-ole", StringComparison.OrdinalIgnoreCase))
            {
                return new DependencyStatus(dependency.Id, dependency.DisplayName,
                    dependency.Required, !dependency.Required,
                    dependency.Required
                        ? "The client has no built-in detector for this dependency"
                        : "Optional dependency; no check was performed");
            }

            return InspectAcrobat(dependency);
        }).ToArray();
    }

    private static DependencyStatus InspectAcrobat(DependencySpec dependency)
    {
        // These locals are shared with the probe thread. Defaults describe the outcome if the
        // thread never assigns them.
        bool completed = false;
        bool available = false;
        string detail = "OLE probe did not complete";

        // Run the whole COM probe on a single-thread apartment and release any
        // object it could create.
        var thread = new Thread(() =>
        {
            object? instance = null;
            try
            {
                Type? type = Type.GetTypeFromProgID(ProgId, throwOnError: false);
                if (type is null)
                {
                    detail = "AcroExch.PDDoc is not registered";
                    return;
                }

                instance = Activator.CreateInstance(type);
                available = instance is not null;
                detail = available
                    ? "AcroExch.PDDoc can be created"
                    : "AcroExch.PDDoc creation failed";

                // Some COM classes expose a Close method. Ignore classes without
                // a zero-argument close operation and still release below.
                if (instance is not null)
                {
                    // Close is called through late binding and any failure is ignored. Release in
                    // the finally block still happens either way.
                    try { type.InvokeMember("Close", BindingFlags.InvokeMethod, null, instance, null); }
                    catch (Exception) { }
                }
            }
            catch (Exception exception)
            {
                detail = exception.GetType().Name + ": " + exception.Message;
            }
            finally
            {
                if (instance is not null && Marshal.IsComObject(instance))
                {
                    Marshal.FinalReleaseComObject(instance);
                }
                // Set last, even after an exception, so a status is reported as installed only if
                // the probe ran to the end and created an instance.
                completed = true;
            }
        })
        { IsBackground = true, Name = "BrisaLia-Acrobat-Probe" };

        // The apartment state must be set before Start, which is why the thread is configured
        // before it is launched.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // On timeout the probe thread keeps running, but as a background thread it does not keep
        // the process alive. Its later writes to the shared locals are ignored.
        if (!thread.Join(TimeSpan.FromSeconds(5)))
        {
            return new DependencyStatus(dependency.Id, dependency.DisplayName,
                dependency.Required, false, "The OLE check timed out");
        }

        bool installed = completed && available;
        return new DependencyStatus(dependency.Id, dependency.DisplayName,
            dependency.Required, installed, detail);
    }
}
