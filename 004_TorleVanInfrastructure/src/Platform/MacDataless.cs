using System;
using System.Runtime.InteropServices;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// macOS's per-thread "materialize dataless files" I/O policy. Off means opening a dataless
/// placeholder fails instead of fetching its content from the cloud provider.
/// </summary>
internal static class MacDataless
{
    /// <summary><c>IOPOL_TYPE_VFS_MATERIALIZE_DATALESS_FILES</c> from <c>sys/resource.h</c>.</summary>
    private const int IopolTypeVfsMaterializeDatalessFiles = 3;
    /// <summary><c>IOPOL_SCOPE_THREAD</c>.</summary>
    private const int IopolScopeThread = 1;
    /// <summary><c>IOPOL_MATERIALIZE_DATALESS_FILES_OFF</c>.</summary>
    private const int IopolMaterializeDatalessFilesOff = 1;

    [DllImport("libc")]
    private static extern int setiopolicy_np(int type, int scope, int policy);

    [DllImport("libc")]
    private static extern int getiopolicy_np(int type, int scope);

    /// <summary>Disables dataless materialization on the calling thread until the result is
    /// disposed, which restores the previous policy. Returns null when the policy can't be read
    /// or set.</summary>
    public static IDisposable? NoDownloads()
    {
        try
        {
            // A negative result means the current policy couldn't be read. In that case nothing is
            // changed, so there is never a previous policy that couldn't be restored.
            var previous = getiopolicy_np(IopolTypeVfsMaterializeDatalessFiles, IopolScopeThread);
            // Restore is returned only when the set call succeeds. If it fails, null is returned
            // and the thread keeps its old policy.
            return previous >= 0
                && setiopolicy_np(IopolTypeVfsMaterializeDatalessFiles, IopolScopeThread,
                    IopolMaterializeDatalessFilesOff) == 0
                ? new Restore(previous)
                : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // When libc or the entry point is missing, the thread is left untouched. Callers get
            // null, the same result as a policy that couldn't be read or set.
            return null;
        }
    }

    internal static int CurrentPolicy() =>
        getiopolicy_np(IopolTypeVfsMaterializeDatalessFiles, IopolScopeThread);

    /// <param name="oldPolicy">The policy being restored.</param>
    private sealed class Restore(int oldPolicy) : IDisposable
    {
        /// <summary>
        /// The policy is per thread, so Dispose has to run on the thread that called NoDownloads to
        /// restore that thread's setting.
        /// </summary>
        public void Dispose() => setiopolicy_np(IopolTypeVfsMaterializeDatalessFiles, IopolScopeThread, oldPolicy);
    }
}
