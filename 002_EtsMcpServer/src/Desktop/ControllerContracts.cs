/*
 * Declares the desktop controller's async operations, each returning dashboard view state, a
 * force-stop target or connection details, plus a two-value legal-document choice.
 */
using EtsMcp.Server.Dashboard;

namespace EtsMcp.Server.Desktop;

/// <summary>
/// Extends IAsyncDisposable, so implementations are released through DisposeAsync or await using.
/// </summary>
internal interface IDesktopController : IAsyncDisposable
{
    Task<DashboardViewState> GetSnapshotAsync(CancellationToken cancellationToken = default);
    Task<DashboardViewState> RefreshAsync(CancellationToken cancellationToken = default);
    Task<DashboardViewState> StartOrAttachAsync(CancellationToken cancellationToken = default);
    Task<DashboardViewState> StopOwnedAsync(CancellationToken cancellationToken = default);
    Task<DashboardViewState> RequestStopAsync(CancellationToken cancellationToken = default);
    Task<DashboardForceStopTarget> GetForceStopTargetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an explicit confirmation flag, while the target itself is fetched separately through
    /// GetForceStopTargetAsync.
    /// </summary>
    Task<DashboardViewState> ForceStopAsync(bool confirmed, CancellationToken cancellationToken = default);
    Task<DashboardConnectionDetails> GetConnectionDetailsAsync(CancellationToken cancellationToken = default);
}

internal enum LegalDocument
{
    Eula,
    PrivacyNotice,
}
