/*
 * Runs a named-pipe broker that a process either owns or joins as a proxy, depending on whether
 * another process already answers on the setup pipe. The owner accepts a setup line per
 * connection, creates a private single-client session pipe with a random token for each panel or
 * proxy, and checks that token when the client attaches. Panel sessions get a hello request and a
 * read loop that matches answers to pending calls by a per-session id. Proxy sessions have their
 * lines served: control ops are answered from the owner's own state, and other ops are relayed to
 * the named panel. Public methods act on local state when owning and go through ControlAsync to
 * the owner otherwise.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using EtsMcp.BridgeContract;
using EtsMcp.Server.Dashboard;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;

namespace EtsMcp.Server;

/// <summary>
/// The process's broker. The first process serves the setup pipe and owns the panel sessions;
/// a later one attaches to it as role proxy and sends its bridge calls and control ops through
/// that one session.
/// </summary>
public sealed class BrokerHost : IBrokerControl, IAsyncDisposable
{
    private readonly ILogger _log;
    /// <summary>
    /// Cancelled once by DisposeAsync; every accept, read and session loop links to it, and its
    /// state also marks disposal as done.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds only the owner's panel and proxy sessions, keyed by session id; a session is added at
    /// setup and removed when its RunSessionAsync ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Keyed by setup client id or by MCP session id; records are replaced whole on each change,
    /// and entries are kept after their session leaves.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientObservation> _observations = new();
    /// <summary>
    /// Per panel session id, how many leases are held; acquire adds one, release takes one off but
    /// never below zero, and the entry is dropped when the session ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _leases = new();
    /// <summary>
    /// Handed out only to dashboard setups, never to panels or proxies.
    /// </summary>
    private readonly string _controlToken = NewToken();
    /// <summary>
    /// Set only in the proxy role: the one session to the owning broker that every call and control
    /// op goes through.
    /// </summary>
    private Session? _owner;
    /// <summary>
    /// Changed only with Interlocked in SendAsync, so it counts requests in flight from both the
    /// owner and the proxy side.
    /// </summary>
    private int _activeRequests;

    public BrokerHost(string? pipeName = null, ILogger<BrokerHost>? log = null)
    {
        PipeName = pipeName ?? BrokerProtocol.SetupPipeName;
        _log = log ?? (ILogger)NullLogger.Instance;
    }

    public string PipeName { get; }
    public bool IsOwner { get; private set; }
    /// <summary>
    /// Random at construction; a proxy takes over the owner's id so both processes report the same
    /// broker.
    /// </summary>
    public string BrokerInstanceId { get; private set; } = Guid.NewGuid().ToString("N");

    /// <summary>The HTTP listener's endpoint and key, handed to clients in the SetupResponse.</summary>
    public string? Endpoint { get; set; }
    public string? ApiKey { get; set; }

    /// <summary>Where the owner's control lease file lies; null until this process owns a broker.</summary>
    public string? ControlLeasePath { get; private set; }

    /// <summary>Bridge requests sent and not yet answered.</summary>
    public int ActiveRequests => _activeRequests;

    /// <summary>
    /// A copy sorted by id, so callers can enumerate it while observations keep changing.
    /// </summary>
    public IReadOnlyList<ClientObservation> Observations => _observations.Values.OrderBy(o => o.Id).ToList();

    /// <summary>
    /// Owns the broker unless another process already answers on the setup pipe; then attaches to
    /// that one as proxy.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The probe is also the proxy's real setup: when a broker answers, this request has
        // already registered the process as a proxy and the answer carries its session pipe and
        // token.
        var setup = await TrySetupAsync(PipeName,
            new SetupRequest(BrokerRoles.Proxy, $"proxy-{Environment.ProcessId}", BrokerProtocol.SetupVersion),
            cancellationToken);
        // Null means nothing answered within the connect wait, so this process becomes the owner.
        if (setup != null)
        {
            if (!setup.Ok)
            {
                throw new InvalidOperationException($"The running broker refused the proxy: {setup.Error?.Code} {setup.Error?.Message}");
            }

            // Keeps this process's own id when the answer carries none.
            BrokerInstanceId = setup.BrokerInstanceId ?? BrokerInstanceId;
            _owner = await AttachAsync(setup, BrokerRoles.Proxy, cancellationToken);
            // Not awaited: the loop completes the proxy's pending calls and fails all of them at
            // once when the owner's pipe closes.
            _ = ReadResponsesAsync(_owner);
            _log.LogInformation("Attached to the external broker {BrokerInstanceId} as proxy.", BrokerInstanceId);
            return;
        }

        IsOwner = true;
        // For a pipe named "p" the file is "p.lease.json" in the temp directory; DisposeAsync
        // deletes it.
        ControlLeasePath = Path.Combine(Path.GetTempPath(), PipeName + ".lease.json");
        await File.WriteAllTextAsync(ControlLeasePath, JsonSerializer.Serialize(new
        {
            processId = Environment.ProcessId,
            executablePath = Environment.ProcessPath ?? string.Empty,
            brokerInstanceId = BrokerInstanceId,
        }), cancellationToken);
        // The first server instance is created here, so the pipe answers before StartAsync returns.
        var first = NewServer(PipeName, NamedPipeServerStream.MaxAllowedServerInstances);
        // The accept loop runs in the background until _stop is cancelled or the pipe fails.
        _ = AcceptSetupAsync(first);
        _log.LogInformation("Broker {BrokerInstanceId} owns the setup pipe {Pipe}.", BrokerInstanceId, PipeName);
    }

    /// <summary>
    /// Connects to a setup pipe and sends one setup line; null when nothing answers there within
    /// a short wait, which means no broker runs.
    /// </summary>
    public static async Task<SetupResponse?> TrySetupAsync(string pipeName, SetupRequest request, CancellationToken cancellationToken)
    {
        // The probe pipe is disposed on return, so this connection carries only the setup
        // exchange.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Waits 500 ms; only a timeout means no broker, while a cancellation still propagates
            // as an exception.
            await pipe.ConnectAsync(500, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }

        await BridgeLineWriter.WriteMessageAsync(pipe, request, cancellationToken);
        // The line is capped at MaxSetupLineBytes; null when the broker closes without answering.
        var line = await new BridgeLineReader(pipe).ReadLineAsync(cancellationToken, BrokerProtocol.MaxSetupLineBytes);
        return line == null ? null : BridgeJson.Deserialize<SetupResponse>(line);
    }

    /// <summary>
    /// Sends a request to the panel session it names (through the owner when this is a proxy) and
    /// waits for its final answer. Interim lines go to the sink. When the time runs out or the
    /// caller cancels, the panel is told to cancel too.
    /// </summary>
    public Task<BridgeResponse> ForwardAsync(
        BridgeRequest request, TimeSpan timeout, CancellationToken cancellationToken, Action<BridgeResponse>? sink = null)
    {
        // A proxy checks nothing itself: target and project checks happen in the owner, which
        // receives the request as is.
        if (!IsOwner)
        {
            return _owner == null
                ? Task.FromResult(Failure(request.Id, BridgeErrorCodes.BridgeOffline, "The broker is not attached."))
                : SendAsync(_owner, request, timeout, cancellationToken, sink);
        }

        // The target must be a live panel: an unknown id, a proxy session, or a panel whose attach
        // has not finished yet (Stream still null) all give BridgeOffline.
        if (request.TargetSessionId == null || !_sessions.TryGetValue(request.TargetSessionId, out var panel)
            || panel.Role != BrokerRoles.Panel || panel.Stream == null)
        {
            return Task.FromResult(Failure(request.Id, BridgeErrorCodes.BridgeOffline,
                $"No panel session '{request.TargetSessionId}' is connected."));
        }

        // Checked only when the caller names a project, against the project the panel reported at
        // setup, ignoring case.
        if (request.ExpectedProjectGuid != null
            && !string.Equals(request.ExpectedProjectGuid, panel.ProjectGuid, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(Failure(request.Id, BrokerErrorCodes.ProjectMismatch,
                $"The panel session has project {panel.ProjectGuid} open, not {request.ExpectedProjectGuid}."));
        }

        return SendAsync(panel, request, timeout, cancellationToken, sink);
    }

    /// <summary>The hello capabilities the lease was acquired with; null without a target.</summary>
    public HelloData? GetCapabilities(TargetLease? lease) => lease == null ? null : new HelloData
    {
        ProtocolVersion = lease.Capabilities.ProtocolVersion,
        BridgeVersion = lease.Capabilities.BridgeVersion,
        ProjectGuid = lease.Capabilities.ProjectGuid,
        ProjectName = lease.Capabilities.ProjectName,
        BusAccessEnabled = lease.Capabilities.BusAccessEnabled,
        KeyMaterialEnabled = lease.Capabilities.KeyMaterialEnabled,
        FileAccessEnabled = lease.Capabilities.FileAccessEnabled,
        SupportsProjectBinding = lease.Capabilities.SupportsProjectBinding,
    };

    public async Task<ProjectListData> ListProjectsAsync(CancellationToken cancellationToken)
    {
        if (!IsOwner)
        {
            return await ControlAsync<ProjectListData>(BrokerOps.Projects, null, cancellationToken);
        }

        // Only attached panels are listed. For three panels with projects A, A and B, both A
        // entries are marked ambiguous and B is not; two panels without a project also match each
        // other, since two null guids compare equal.
        var panels = _sessions.Values.Where(s => s.Role == BrokerRoles.Panel && s.Stream != null).ToList();
        return new ProjectListData(panels.Select(p => Describe(p,
            panels.Count(o => string.Equals(o.ProjectGuid, p.ProjectGuid, StringComparison.OrdinalIgnoreCase)) > 1)).ToList());
    }

    public async Task<TargetLease> AcquireTargetAsync(string? expectedProjectGuid, CancellationToken cancellationToken)
    {
        if (!IsOwner)
        {
            return await ControlAsync<TargetLease>(BrokerOps.Acquire, new AcquireTargetArgs(expectedProjectGuid), cancellationToken);
        }

        // Ready comes from Describe, so only panels that answered hello and reported a project are
        // candidates.
        var ready = (await ListProjectsAsync(cancellationToken)).Projects.Where(p => p.Ready).ToList();
        if (expectedProjectGuid != null)
        {
            ready = ready.Where(p => string.Equals(p.ProjectGuid, expectedProjectGuid, StringComparison.OrdinalIgnoreCase)).ToList();
            // With a named project, exactly one matching panel proceeds; zero falls through to the
            // unavailable error below.
            if (ready.Count > 1)
            {
                throw new BridgeException(BrokerErrorCodes.ProjectAmbiguous,
                    $"Several panels have the project {expectedProjectGuid} open.");
            }
        }
        else if (ready.Count > 1)
        {
            // Without a named project a single ready panel is chosen implicitly; two or more make
            // the caller choose.
            throw new BridgeException(BrokerErrorCodes.ProjectRequired,
                "Several projects are open; name one with _meta \"ets-mcp/expectedProjectGuid\" or the X-Ets-Project-Guid header.");
        }

        // The session is looked up again because it can close between listing and here, and its
        // hello answer supplies the capabilities.
        if (ready.Count == 0 || !_sessions.TryGetValue(ready[0].PanelSessionId, out var panel) || panel.Hello is not { } hello)
        {
            throw new BridgeException(BrokerErrorCodes.ProjectUnavailable, expectedProjectGuid == null
                ? "No project is open in a connected panel."
                : $"No connected panel has the project {expectedProjectGuid} open.");
        }

        // The first acquire for a panel stores 1, each later one adds 1.
        _leases.AddOrUpdate(panel.Id, 1, (_, n) => n + 1);
        // The capabilities come from the panel's hello answer, while the lease's project guid is
        // the one from the panel's setup request.
        return new TargetLease(panel.Id, ready[0].ProjectGuid, new BridgeCapabilities(hello.ProtocolVersion,
            hello.BridgeVersion, hello.ProjectGuid, hello.ProjectName, hello.BusAccessEnabled, hello.KeyMaterialEnabled,
            hello.FileAccessEnabled, hello.SupportsProjectBinding));
    }

    public async Task<ReleaseTargetData> ReleaseTargetAsync(string targetSessionId, CancellationToken cancellationToken)
    {
        if (!IsOwner)
        {
            return await ControlAsync<ReleaseTargetData>(BrokerOps.Release, new ReleaseTargetArgs(targetSessionId), cancellationToken);
        }

        // Takes one off only when the count is positive and still unchanged since it was read; an
        // unknown id, a zero count, or a count changed between the read and the update all give
        // false.
        var released = _leases.TryGetValue(targetSessionId, out var held) && held > 0
            && _leases.TryUpdate(targetSessionId, held - 1, held);
        return new ReleaseTargetData(released);
    }

    /// <summary>
    /// A proxy reports the owner's id, endpoint and pipe name, not its own.
    /// </summary>
    public async Task<BrokerConnectionInfo> GetInfoAsync(CancellationToken cancellationToken) => IsOwner
        ? new BrokerConnectionInfo(BrokerInstanceId, Endpoint ?? string.Empty, PipeName)
        : await ControlAsync<BrokerConnectionInfo>(BrokerOps.Info, null, cancellationToken);

    /// <summary>What the dashboard shows of this broker.</summary>
    public async Task<DashboardSnapshot> SnapshotAsync(CancellationToken cancellationToken) => new(
        (Endpoint ?? BrokerProtocol.DefaultEndpoint) + "/mcp",
        (await ListProjectsAsync(cancellationToken)).Projects,
        Observations,
        ActiveRequests,
        BrokerInstanceId);

    /// <summary>Records an MCP session of this process; called on each of its requests.</summary>
    public void ObserveMcp(string sessionId, Implementation? client, bool attached = true) =>
        _observations[sessionId] = new ClientObservation(sessionId, "mcp", client?.Name ?? string.Empty, "initialize",
            DateTimeOffset.UtcNow, attached, client?.Version);

    /// <summary>Marks an MCP session as gone, keeping its last observation.</summary>
    public void LeaveMcp(string sessionId)
    {
        if (_observations.TryGetValue(sessionId, out var seen))
        {
            // Only Attached changes; LastSeen and the client details stay as last observed.
            _observations[sessionId] = seen with { Attached = false };
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose finds _stop already cancelled and does nothing.
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        // _owner is appended so a proxy also closes its pipe to the owner; the null check covers
        // the owner, which has no _owner. Closing the streams ends the read loops through
        // exceptions they catch.
        foreach (var session in _sessions.Values.Append(_owner))
        {
            if (session?.Stream != null)
            {
                await session.Stream.DisposeAsync();
            }
        }

        // Only an owner has a lease path, so a proxy deletes nothing.
        if (ControlLeasePath != null)
        {
            File.Delete(ControlLeasePath);
        }
    }

    /// <summary>
    /// The setup pipe allows the most instances the platform permits; session pipes pass 1, so only
    /// one client can ever connect to each.
    /// </summary>
    private static NamedPipeServerStream NewServer(string name, int instances) =>
        new(name, PipeDirection.InOut, instances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// 16 random bytes as 32 hex characters.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private static BridgeResponse Failure(int id, string code, string message) =>
        new() { Id = id, Ok = false, Error = new BridgeError { Code = code, Message = message } };

    // A panel without an open project is listed but never ready, so no call targets it.
    private static ProjectDescriptor Describe(Session panel, bool ambiguous) =>
        new(panel.ProjectGuid ?? string.Empty, panel.ProjectName ?? string.Empty, panel.Id,
            panel.Hello != null && !string.IsNullOrEmpty(panel.ProjectGuid), ambiguous);

    /// <summary>
    /// Reached only from the proxy role: the op goes to the owner without a target session, waits
    /// at most 10 seconds, and a failed answer becomes a BridgeException through Result.
    /// </summary>
    private async Task<T> ControlAsync<T>(string op, object? args, CancellationToken cancellationToken)
    {
        var request = new BridgeRequest
        {
            Op = op,
            Args = args == null ? null : JsonSerializer.SerializeToElement(args, BridgeJson.Options),
        };
        var response = await ForwardAsync(request, TimeSpan.FromSeconds(10), cancellationToken);
        return BrokerRuntime.Result<T>(response, op).Data!;
    }

    private async Task<BridgeResponse> SendAsync(
        Session session, BridgeRequest request, TimeSpan timeout, CancellationToken cancellationToken, Action<BridgeResponse>? sink)
    {
        // The session's own id replaces the caller's, so answers from one session never collide.
        var id = Interlocked.Increment(ref session.NextId);
        // Continuations run asynchronously, so completing the result from the read loop does not
        // run the waiting caller on the reader's own thread.
        var pending = new Pending(new TaskCompletionSource<BridgeResponse>(TaskCreationOptions.RunContinuationsAsynchronously), sink);
        // Registered before the write, so an answer that arrives at once still finds its entry.
        session.Pending[id] = pending;
        Interlocked.Increment(ref _activeRequests);
        Touch(session);
        try
        {
            // Checked after registering: a read loop that had already ended will not fail this
            // entry, so the call fails here instead of waiting out its timeout.
            if (session.Closed)
            {
                return Failure(id, BridgeErrorCodes.BridgeOffline, "The session has closed.");
            }

            // Only the id changes; the proxy side maps the answer back to its caller's id in
            // ServeProxyAsync.
            await session.WriteAsync(new BridgeRequest
            {
                Id = id,
                Op = request.Op,
                Args = request.Args,
                ExpectedProjectGuid = request.ExpectedProjectGuid,
                TargetSessionId = request.TargetSessionId,
            }, cancellationToken);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With Timeout.InfiniteTimeSpan, as ServeProxyAsync passes, no timer runs and only the
            // caller's token can end the wait.
            limit.CancelAfter(timeout);
            try
            {
                return await pending.Done.Task.WaitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                // The panel goes on working unless told; its answer to the cancel is not awaited.
                _ = session.WriteAsync(new BridgeRequest
                {
                    Id = Interlocked.Increment(ref session.NextId),
                    Op = BridgeOps.Cancel,
                    Args = JsonSerializer.SerializeToElement(new CancelArgs { Id = id }, BridgeJson.Options),
                }, CancellationToken.None);
                // A cancellation by the caller surfaces as OperationCanceledException; only the
                // timer's expiry becomes a TimeoutException.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException($"The bridge op '{request.Op}' did not answer within {timeout.TotalSeconds:0.#} s.");
            }
        }
        catch (IOException e)
        {
            // A failed write, including one to a session that is not attached, becomes an offline
            // answer under the session id.
            return Failure(id, BridgeErrorCodes.BridgeOffline, e.Message);
        }
        finally
        {
            // Runs on every path, so no entry or count outlives its call.
            session.Pending.TryRemove(id, out _);
            Interlocked.Decrement(ref _activeRequests);
        }
    }

    private async Task ReadResponsesAsync(Session session)
    {
        try
        {
            // A null line means the stream ended, which ends the loop normally.
            while (await session.Reader!.ReadLineAsync(_stop.Token) is { } line)
            {
                var response = BridgeJson.Deserialize<BridgeResponse>(line);
                // Answers without an entry are dropped: late answers to calls that already timed
                // out, and answers to cancel requests, which never get an entry.
                if (!session.Pending.TryGetValue(response.Id, out var pending))
                {
                    continue;
                }

                // Interim lines keep the call waiting; only a final answer completes it, and
                // TrySetResult ignores a second final answer.
                if (response.Interim == true)
                {
                    pending.Sink?.Invoke(response);
                }
                else
                {
                    pending.Done.TrySetResult(response);
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or JsonException)
        {
            _log.LogDebug(e, "Session {Session} stopped reading.", session.Id);
        }
        finally
        {
            // Calls still waiting on a gone session answer at once instead of running into their
            // timeouts.
            session.Closed = true;
            // Closed is set before failing the entries; together with the check in SendAsync, a
            // call registered at any point is failed rather than left waiting.
            foreach (var (id, pending) in session.Pending)
            {
                pending.Done.TrySetResult(Failure(id, BridgeErrorCodes.BridgeOffline, $"The {session.Role} session has closed."));
            }

            _log.LogInformation("Session {Session} ({Role}) has closed.", session.Id, session.Role);
        }
    }

    private async Task AcceptSetupAsync(NamedPipeServerStream server)
    {
        try
        {
            while (true)
            {
                // The next instance exists before this one accepts: on Unix an instance that
                // accepts lets go of the shared listening socket, which closes, resetting the
                // clients still queued on it, once no instance holds it.
                var next = NewServer(PipeName, NamedPipeServerStream.MaxAllowedServerInstances);
                try
                {
                    // Another instance already exists while this one waits, so a client arriving
                    // meanwhile is queued rather than refused.
                    await server.WaitForConnectionAsync(_stop.Token);
                }
                catch
                {
                    // The unused next instance is disposed before the exception leaves, so no
                    // listening instance stays behind.
                    await next.DisposeAsync();
                    throw;
                }

                // Not awaited, so the loop accepts the next client while this setup is handled.
                _ = HandleSetupAsync(server);
                server = next;
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Disposes the instance still waiting at shutdown or failure.
            await server.DisposeAsync();
        }
    }

    private async Task HandleSetupAsync(NamedPipeServerStream pipe)
    {
        // The setup pipe is disposed after the answer: each connection carries exactly one setup
        // exchange.
        await using var setupPipe = pipe;
        try
        {
            // Reading the request and writing the answer share a 10-second limit.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            limit.CancelAfter(TimeSpan.FromSeconds(10));
            var line = await new BridgeLineReader(pipe).ReadLineAsync(limit.Token, BrokerProtocol.MaxSetupLineBytes);
            var request = line == null ? null : BridgeJson.Deserialize<SetupRequest>(line);
            SetupResponse response;
            // A closed connection (null request) also gets the incompatible answer, with an empty
            // version in its message.
            if (request?.ProtocolVersion != BrokerProtocol.SetupVersion)
            {
                response = new SetupResponse(false, error: new BridgeError
                {
                    Code = BrokerErrorCodes.Incompatible,
                    Message = $"This broker speaks setup version {BrokerProtocol.SetupVersion}, not {request?.ProtocolVersion}.",
                });
            }
            else if (request.Role is not (BrokerRoles.Panel or BrokerRoles.Proxy or BrokerRoles.Dashboard))
            {
                response = new SetupResponse(false, error: new BridgeError
                {
                    Code = BrokerErrorCodes.InvalidRequest,
                    Message = $"Unknown role '{request.Role}'.",
                });
            }
            else
            {
                // A fresh id and a fresh random attach token for each setup; the project from the
                // request feeds Describe and the project check in ForwardAsync.
                var session = new Session(Guid.NewGuid().ToString("N"), request.Role, request.ClientId, NewToken())
                {
                    ProjectGuid = request.ProjectGuid,
                    ProjectName = request.ProjectName,
                };
                // Keyed by client id, so a repeated setup with the same client id replaces the
                // earlier entry; not attached until the session pipe attach succeeds.
                _observations[session.ClientId] = new ClientObservation(session.ClientId, session.Role,
                    request.ProjectName ?? session.ClientId, "setup", DateTimeOffset.UtcNow, false);
                var dashboard = session.Role == BrokerRoles.Dashboard;
                // A dashboard reads over HTTP and never attaches, so it gets no session pipe.
                string? sessionPipe = null;
                if (!dashboard)
                {
                    // The session pipe name is unique because it is built from the new session id.
                    sessionPipe = $"ets-mcp.s.{session.Id}";
                    // Listed before the client attaches, but ForwardAsync still rejects it until
                    // RunSessionAsync sets Stream.
                    _sessions[session.Id] = session;
                    // The session pipe server exists before the answer is written, so the client
                    // can connect as soon as it reads the name.
                    _ = RunSessionAsync(session, NewServer(sessionPipe, 1));
                }

                // Only a dashboard receives the control token and lease path; panels and proxies
                // get nulls there.
                response = new SetupResponse(true, sessionPipe, session.Id, BrokerInstanceId, session.Token, Endpoint, ApiKey,
                    controlToken: dashboard ? _controlToken : null, controlLeasePath: dashboard ? ControlLeasePath : null);
            }

            await BridgeLineWriter.WriteMessageAsync(pipe, response, limit.Token);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or JsonException or InvalidDataException)
        {
            _log.LogWarning("A setup exchange failed: {Message}", e.Message);
        }
    }

    private async Task RunSessionAsync(Session session, NamedPipeServerStream pipe)
    {
        try
        {
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                // Connecting and the whole attach exchange must finish within 30 seconds.
                limit.CancelAfter(TimeSpan.FromSeconds(30));
                await pipe.WaitForConnectionAsync(limit.Token);
                session.Reader = new BridgeLineReader(pipe);
                var line = await session.Reader.ReadLineAsync(limit.Token, BrokerProtocol.MaxSetupLineBytes);
                var attach = line == null ? null : BridgeJson.Deserialize<SessionAttachRequest>(line);
                // Id, role and token must all match the setup; the token comparison does not stop
                // at the first differing byte.
                if (attach == null || attach.SessionId != session.Id || attach.Role != session.Role
                    || !CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(attach.AttachToken), System.Text.Encoding.UTF8.GetBytes(session.Token)))
                {
                    await BridgeLineWriter.WriteMessageAsync(pipe, new SessionAttachResponse(false, error: new BridgeError
                    {
                        Code = BrokerErrorCodes.InvalidAttachToken,
                        Message = "The attach token does not match the session.",
                    }), limit.Token);
                    return;
                }

                // The version is checked only after the token, so an unknown client learns nothing
                // about the protocol.
                if (attach.ProtocolVersion != BridgeProtocol.ProtocolVersion)
                {
                    await BridgeLineWriter.WriteMessageAsync(pipe, new SessionAttachResponse(false, error: new BridgeError
                    {
                        Code = BrokerErrorCodes.Incompatible,
                        Message = $"This broker speaks bridge protocol {BridgeProtocol.ProtocolVersion}, not {attach.ProtocolVersion}.",
                    }), limit.Token);
                    return;
                }

                var isPanel = session.Role == BrokerRoles.Panel;
                // A panel receives its own descriptor, never marked ambiguous here.
                await BridgeLineWriter.WriteMessageAsync(pipe, new SessionAttachResponse(true, session.Id, session.Role,
                    isPanel ? Describe(session, false) : null), limit.Token);
            }

            // From here ForwardAsync can reach the session and WriteAsync stops throwing.
            session.Stream = pipe;
            Touch(session, attached: true);
            // A proxy's lines are requests, not answers, so it gets the serving loop instead of
            // the read loop.
            if (session.Role == BrokerRoles.Proxy)
            {
                await ServeProxyAsync(session);
                return;
            }

            // The read loop runs first, so the hello answer has a reader.
            var reading = ReadResponsesAsync(session);
            // A failed hello throws BridgeException, which ends the session below. Until Hello is
            // set the panel is listed but not ready, so acquiring never picks it.
            var hello = await SendAsync(session,
                new BridgeRequest { Op = BridgeOps.Hello, Args = BrokerRuntime.HelloArgs }, TimeSpan.FromSeconds(10), _stop.Token, null);
            session.Hello = BrokerRuntime.Result<HelloData>(hello, BridgeOps.Hello).Data;
            _log.LogInformation("Panel session {Session} is ready with project {Project} ({Guid}).",
                session.Id, session.ProjectName, session.ProjectGuid);
            // Held until the panel's pipe ends, so the cleanup below runs only then.
            await reading;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or JsonException or BridgeException
                                      or TimeoutException or InvalidDataException)
        {
            _log.LogWarning("Session {Session} ended: {Message}", session.Id, e.Message);
        }
        finally
        {
            // Whatever ended the session, it is unlisted, its leases are dropped, its observation
            // shows it detached, and its pipe is closed.
            _sessions.TryRemove(session.Id, out var _);
            _leases.TryRemove(session.Id, out var _);
            Touch(session, attached: false);
            await pipe.DisposeAsync();
        }
    }

    /// <summary>
    /// Answers a proxy's requests: control ops from this broker, any other op relayed to the panel
    /// it names, with the interim lines and the final answer under the proxy's own id.
    /// </summary>
    private async Task ServeProxyAsync(Session proxy)
    {
        // Maps each of the proxy's own request ids to the source that cancels that call.
        var running = new ConcurrentDictionary<int, CancellationTokenSource>();
        try
        {
            while (await proxy.Reader!.ReadLineAsync(_stop.Token) is { } line)
            {
                var request = BridgeJson.Deserialize<BridgeRequest>(line);
                Touch(proxy);
                // A cancel names the proxy's own id; ids no longer running have already finished
                // and are ignored.
                if (request.Op == BridgeOps.Cancel)
                {
                    var cancel = request.Args?.Deserialize<CancelArgs>(BridgeJson.Options);
                    if (cancel != null && running.TryGetValue(cancel.Id, out var cts))
                    {
                        cts.Cancel();
                    }

                    continue;
                }

                // Linked to _stop, so shutdown cancels every relayed call too.
                var call = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                running[request.Id] = call;
                // Each request runs on its own task, so a slow op does not hold up reading the
                // proxy's next lines.
                _ = Task.Run(async () =>
                {
                    BridgeResponse response;
                    try
                    {
                        // No time limit of its own: the proxy keeps the clock and sends cancel.
                        response = request.Op.StartsWith("$broker.", StringComparison.Ordinal)
                            ? await ControlOpAsync(request, call.Token)
                            : await ForwardAsync(request, Timeout.InfiniteTimeSpan, call.Token, interim =>
                            {
                                // Interim lines are relabelled with the proxy's id and written
                                // before the sink returns.
                                interim.Id = request.Id;
                                proxy.WriteAsync(interim, CancellationToken.None).GetAwaiter().GetResult();
                            });
                    }
                    catch (BridgeException e)
                    {
                        // Control op errors and failed answers both reach the proxy as a failed
                        // answer instead of ending the loop.
                        response = Failure(request.Id, e.Code, e.Message);
                    }
                    catch (OperationCanceledException)
                    {
                        response = Failure(request.Id, BridgeErrorCodes.Cancelled, "The request was cancelled.");
                    }

                    // For example, a proxy request 7 is sent to the panel as its session id 12 and
                    // answered back to the proxy as 7.
                    response.Id = request.Id;
                    // Removed before writing, so a late cancel for this id finds nothing to
                    // cancel.
                    running.TryRemove(request.Id, out var _);
                    call.Dispose();
                    try
                    {
                        await proxy.WriteAsync(response, CancellationToken.None);
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException)
                    {
                        _log.LogDebug("The proxy left before its answer: {Message}", e.Message);
                    }
                });
            }
        }
        finally
        {
            // When the proxy's pipe ends, every call still running for it is cancelled.
            foreach (var call in running.Values)
            {
                call.Cancel();
            }
        }
    }

    private async Task<BridgeResponse> ControlOpAsync(BridgeRequest request, CancellationToken cancellationToken)
    {
        // Ops starting with "$broker." come here; a release with missing arguments looks up an
        // empty id and reports false.
        object data = request.Op switch
        {
            BrokerOps.Projects => await ListProjectsAsync(cancellationToken),
            BrokerOps.Acquire => await AcquireTargetAsync(
                request.Args?.Deserialize<AcquireTargetArgs>(BridgeJson.Options)?.ExpectedProjectGuid, cancellationToken),
            BrokerOps.Release => await ReleaseTargetAsync(
                request.Args?.Deserialize<ReleaseTargetArgs>(BridgeJson.Options)?.TargetSessionId ?? string.Empty, cancellationToken),
            BrokerOps.Info => await GetInfoAsync(cancellationToken),
            _ => throw new BridgeException(BridgeErrorCodes.UnknownOp, $"Unknown control op '{request.Op}'."),
        };
        return new BridgeResponse { Id = request.Id, Ok = true, Data = JsonSerializer.SerializeToElement(data, BridgeJson.Options) };
    }

    private async Task<Session> AttachAsync(SetupResponse setup, string role, CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", setup.SessionPipe!, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The session pipe must accept within 5 seconds.
        await pipe.ConnectAsync(5000, cancellationToken);
        // The role doubles as the client id on the proxy side.
        var session = new Session(setup.SessionId!, role, role, setup.AttachToken!) { Reader = new BridgeLineReader(pipe) };
        await BridgeLineWriter.WriteMessageAsync(pipe,
            new SessionAttachRequest(session.Id, role, session.Token, BridgeProtocol.ProtocolVersion), cancellationToken);
        var line = await session.Reader.ReadLineAsync(cancellationToken, BrokerProtocol.MaxSetupLineBytes);
        var attached = line == null ? null : BridgeJson.Deserialize<SessionAttachResponse>(line);
        // A refusal closes the pipe and throws, which fails StartAsync.
        if (attached?.Ok != true)
        {
            await pipe.DisposeAsync();
            throw new InvalidOperationException($"The broker refused the attach: {attached?.Error?.Code} {attached?.Error?.Message}");
        }

        session.Stream = pipe;
        return session;
    }

    private void Touch(Session session, bool? attached = null)
    {
        // Only existing observations change; with attached null the earlier flag is kept.
        if (_observations.TryGetValue(session.ClientId, out var seen))
        {
            _observations[session.ClientId] = seen with { LastSeen = DateTimeOffset.UtcNow, Attached = attached ?? seen.Attached };
        }
    }

    /// <summary>
    /// Done receives the final answer; Sink, when set, receives each interim line.
    /// </summary>
    private sealed record Pending(TaskCompletionSource<BridgeResponse> Done, Action<BridgeResponse>? Sink);

    /// <summary>
    /// One attached connection: a panel or proxy seen from the owner, or the owner seen from a
    /// proxy. Writes are serialized so lines never interleave.
    /// </summary>
    private sealed class Session(string id, string role, string clientId, string token)
    {
        /// <summary>
        /// Lets only one write at a time onto the stream.
        /// </summary>
        private readonly SemaphoreSlim _writing = new(1, 1);
        /// <summary>
        /// A public field so Interlocked can take it by reference.
        /// </summary>
        public int NextId;

        public string Id { get; } = id;
        public string Role { get; } = role;
        public string ClientId { get; } = clientId;
        public string Token { get; } = token;
        public string? ProjectGuid { get; init; }
        public string? ProjectName { get; init; }
        /// <summary>
        /// Null until the attach succeeds.
        /// </summary>
        public Stream? Stream { get; set; }
        public BridgeLineReader? Reader { get; set; }
        public HelloData? Hello { get; set; }
        /// <summary>
        /// Set by the read loop when it ends.
        /// </summary>
        public bool Closed { get; set; }
        public ConcurrentDictionary<int, Pending> Pending { get; } = new();

        public async Task WriteAsync(object message, CancellationToken cancellationToken)
        {
            // The cancel write in SendAsync passes CancellationToken.None, so it still waits its
            // turn here after the caller gave up.
            await _writing.WaitAsync(cancellationToken);
            try
            {
                // A session without a stream throws IOException, which SendAsync turns into an
                // offline answer.
                await BridgeLineWriter.WriteMessageAsync(Stream ?? throw new IOException("The session is not attached."),
                    message, cancellationToken);
            }
            finally
            {
                _writing.Release();
            }
        }
    }
}
