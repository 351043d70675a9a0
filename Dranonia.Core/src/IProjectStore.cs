/*
 * Contract for project persistence: an initialization step, saving and loading projects by project
 * id, and snapshots that are listed per project but loaded by their own numeric id.
 */
namespace Dranonia.Core;

public interface IProjectStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(DranoniaProject project, CancellationToken cancellationToken = default);
    /// <summary>
    /// The createSnapshot flag decides whether this save also records a snapshot.
    /// </summary>
    Task SaveAsync(DranoniaProject project, bool createSnapshot, CancellationToken cancellationToken = default);
    Task<DranoniaProject> LoadAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProjectSnapshotInfo>> ListSnapshotsAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<DranoniaProject> LoadSnapshotAsync(long snapshotId, CancellationToken cancellationToken = default);
}
