/*
 * Lets tests force failures during Blu-ray authoring: Hit throws an IOException at selected fault
 * points, and three flags ask rollback or cleanup steps to fail.
 */
using System.IO;

namespace FreeVideoConverter.Services;

internal sealed class BluRayAuthoringFaultInjection
{
    /// <summary>
    /// Shared instance with no fault points, so Hit never throws and all three flags are false.
    /// </summary>
    public static BluRayAuthoringFaultInjection None { get; } = new();
    private readonly IReadOnlySet<BluRayFaultPoint>? _throwAt;
    public BluRayAuthoringFaultInjection(IReadOnlySet<BluRayFaultPoint>? throwAt = null, bool failFolderRollback = false, bool failIsoRollback = false, bool failTransactionCleanup = false)
    { _throwAt = throwAt; FailFolderRollback = failFolderRollback; FailIsoRollback = failIsoRollback; FailTransactionCleanup = failTransactionCleanup; }
    public bool FailFolderRollback { get; }
    public bool FailIsoRollback { get; }
    public bool FailTransactionCleanup { get; }
    /// <summary>
    /// Does nothing when no set was given or the point is not in it.
    /// </summary>
    public void Hit(BluRayFaultPoint point) { if (_throwAt?.Contains(point) == true) throw new IOException($"Injected Blu-ray reliability failure at {point}."); }
}

internal enum BluRayFaultPoint
{
    LocalStagingCreated,
    BeforeFolderAuthoring,
    BeforeIsoAuthoring,
    OutputTransactionStaged,
    FolderCommitted,
    BeforeIsoCommit,
    IsoCommitted
}
