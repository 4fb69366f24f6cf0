using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using EtsMcp.BridgeContract;
using EtsMcp.Server.Dashboard;
using Microsoft.AspNetCore.Builder;

namespace EtsMcp.Server.Desktop;

/// <summary>
/// The dashboard's controller. It runs this process's own broker and listener when the process
/// owns the broker; otherwise it sets up as role dashboard and reads the owner over HTTP.
/// </summary>
internal sealed class DesktopController(BrokerHost broker, string urls, string apiKey) : IDesktopController
{
    private readonly HttpClient _http = new();
    private WebApplication? _listener;
    private SetupResponse? _external;
    private DashboardSnapshot? _snapshot;
    private DashboardLifecycle _lifecycle = DashboardLifecycle.Stopped;
    private string _status = "Stopped.";

    /// <summary>
    /// Returns the cached state without any I/O.
    /// </summary>
    public Task<DashboardViewState> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(View());

    public async Task<DashboardViewState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // In the other states the last snapshot is kept as it is.
            _snapshot = _lifecycle switch
            {
                DashboardLifecycle.RunningOwned => await broker.SnapshotAsync(cancellationToken),
                DashboardLifecycle.RunningExternal => await (await ExternalAsync(HttpMethod.Get, "snapshot", cancellationToken))
                    .Content.ReadFromJsonAsync<DashboardSnapshot>(cancellationToken),
                _ => _snapshot,
            };
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            (_lifecycle, _status) = (DashboardLifecycle.Faulted, $"The broker does not answer: {e.GetBaseException().Message}");
        }

        // Only HTTP and JSON errors mark the controller faulted. Errors from the owned broker
        // reach the caller.
        return View();
    }

    public async Task<DashboardViewState> StartOrAttachAsync(CancellationToken cancellationToken = default)
    {
        (_lifecycle, _status) = (DashboardLifecycle.Starting, "Starting.");
        try
        {
            if (broker.IsOwner)
            {
                // The listener gets a way to stop this owned broker and itself.
                _listener = HttpEndpoint.Build(broker, urls, apiKey, () => StopOwnedAsync());
                await _listener.StartAsync(cancellationToken);
                (_lifecycle, _status) = (DashboardLifecycle.RunningOwned, $"Broker {broker.BrokerInstanceId} runs in this process.");
            }
            else
            {
                // The dashboard role gets no session pipe. It needs only the endpoint and API key
                // from the setup answer.
                _external = await BrokerHost.TrySetupAsync(broker.PipeName,
                    new SetupRequest(BrokerRoles.Dashboard, $"dashboard-{Environment.ProcessId}", BrokerProtocol.SetupVersion),
                    cancellationToken) ?? throw new IOException("No broker answers on the setup pipe.");
                // Without an HTTP endpoint the dashboard has nothing to read.
                if (!_external.Ok || _external.Endpoint == null)
                {
                    throw new IOException($"The broker refused the dashboard: {_external.Error?.Message ?? "it has no HTTP listener."}");
                }

                (_lifecycle, _status) = (DashboardLifecycle.RunningExternal, $"Broker {_external.BrokerInstanceId} runs in another process.");
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or OperationCanceledException)
        {
            (_lifecycle, _status) = (DashboardLifecycle.Faulted, e.Message);
            return View();
        }

        // The first snapshot is taken right after starting or attaching.
        return await RefreshAsync(cancellationToken);
    }

    public async Task<DashboardViewState> StopOwnedAsync(CancellationToken cancellationToken = default)
    {
        if (_lifecycle != DashboardLifecycle.RunningOwned || _listener == null)
        {
            return View();
        }

        (_lifecycle, _status) = (DashboardLifecycle.Stopping, "Stopping.");
        // The listener stops before the broker is disposed, so no new HTTP request reaches the
        // broker while it goes.
        await _listener.StopAsync(cancellationToken);
        await _listener.DisposeAsync();
        _listener = null;
        await broker.DisposeAsync();
        (_lifecycle, _status, _snapshot) = (DashboardLifecycle.Stopped, "The broker has stopped.", null);
        return View();
    }

    public async Task<DashboardViewState> RequestStopAsync(CancellationToken cancellationToken = default)
    {
        if (_lifecycle != DashboardLifecycle.RunningExternal)
        {
            return View();
        }

        (await ExternalAsync(HttpMethod.Post, "stop", cancellationToken)).Dispose();
        (_lifecycle, _status, _snapshot) = (DashboardLifecycle.Stopped, "The external broker was asked to stop.", null);
        return View();
    }

    public async Task<DashboardForceStopTarget> GetForceStopTargetAsync(CancellationToken cancellationToken = default)
    {
        // Either this process's own lease file or the one the owner named in its setup answer.
        var path = broker.IsOwner ? broker.ControlLeasePath : _external?.ControlLeasePath;
        using var lease = JsonDocument.Parse(await File.ReadAllTextAsync(
            path ?? throw new InvalidOperationException("No broker lease is known."), cancellationToken));
        // These properties are the ones StartAsync writes into the lease file.
        var processId = lease.RootElement.GetProperty("processId").GetInt32();
        return new DashboardForceStopTarget(processId, lease.RootElement.GetProperty("executablePath").GetString() ?? string.Empty,
            lease.RootElement.GetProperty("brokerInstanceId").GetString(), processId == Environment.ProcessId);
    }

    public async Task<DashboardViewState> ForceStopAsync(bool confirmed, CancellationToken cancellationToken = default)
    {
        var target = await GetForceStopTargetAsync(cancellationToken);
        // An unconfirmed call only reports what would be ended.
        if (!confirmed)
        {
            _status = $"Force stop ends process {target.ProcessId} ({target.ExecutablePath}); it needs confirmation.";
            return View();
        }

        // Never kills its own process.
        if (target.IsCurrentProcess)
        {
            _status = "The broker runs in this process; use Stop instead.";
            return View();
        }

        using var process = Process.GetProcessById(target.ProcessId);
        process.Kill();
        await process.WaitForExitAsync(cancellationToken);
        (_lifecycle, _status, _snapshot) = (DashboardLifecycle.Stopped, $"Process {target.ProcessId} was ended.", null);
        return View();
    }

    public Task<DashboardConnectionDetails> GetConnectionDetailsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_external?.Endpoint is { } endpoint
            ? new DashboardConnectionDetails(endpoint + "/mcp", _external.ApiKey ?? string.Empty)
            : new DashboardConnectionDetails(urls.Split(';')[0].TrimEnd('/') + "/mcp", apiKey));

    public async ValueTask DisposeAsync()
    {
        // Stops only what this process owns. An external broker keeps running.
        await StopOwnedAsync();
        _http.Dispose();
    }

    private async Task<HttpResponseMessage> ExternalAsync(HttpMethod method, string route, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, $"{_external!.Endpoint}/dashboard/{route}");
        request.Headers.Add("X-Api-Key", _external.ApiKey);
        var response = await _http.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException, which RefreshAsync turns into the
        // faulted state.
        return response.EnsureSuccessStatusCode();
    }

    private DashboardViewState View() => new(
        _lifecycle,
        _status,
        (_external?.Endpoint ?? urls.Split(';')[0].TrimEnd('/')) + "/mcp",
        _snapshot?.Projects ?? [],
        _snapshot?.ClientObservations ?? [],
        _snapshot?.ActiveRequests ?? 0,
        CanStop: _lifecycle is DashboardLifecycle.RunningOwned or DashboardLifecycle.RunningExternal,
        CanForceStop: _lifecycle == DashboardLifecycle.RunningExternal);
}
