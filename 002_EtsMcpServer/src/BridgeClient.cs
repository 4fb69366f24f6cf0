/*
 * Builds requests to a panel session chosen by the broker and turns the replies into typed
 * results. Each call reads the current target lease from BrokerTargetContext and addresses a
 * BridgeRequest to that lease's panel session and project GUID. The call goes through
 * BrokerHost.ForwardAsync with a timeout and progress sink, and BrokerRuntime.Result decodes the
 * response. CallAsync returns only the data, while CallDetailedAsync also keeps the duration and
 * the being-edit hint. Capabilities, and so IsConnected, follow the same current target context,
 * so they change with whichever lease is active.
 */
using System.Text.Json;
using EtsMcp.BridgeContract;
using ModelContextProtocol;

namespace EtsMcp.Server;

/// <summary>成功调用后的详细结果，额外携带 bridge.invoke 耗时与 being-edit 提示。</summary>
public sealed class BridgeCallResult<T>
{
    public required T? Data { get; set; }
    public long DurationMs { get; set; }
    public bool ProbablyWaitedForUserInput { get; set; }
}

/// <summary>
/// Broker 路由下 bridge/ets_query 返回工具层可处理的业务错误；传输层错误仍由
/// BridgeHub 相关状态和 <see cref="TimeoutException"/> 表达。
/// </summary>
public sealed class BridgeException : Exception
{
    public string Code { get; }
    public long? DurationMs { get; }
    public bool? ProbablyWaitedForUserInput { get; }

    public BridgeException(string code, string message) : base(message)
    {
        Code = code;
    }

    public BridgeException(
        string code,
        string message,
        long? durationMs,
        bool? probablyWaitedForUserInput) : this(code, message)
    {
        // These stay null when the two-argument constructor is used, so callers must treat them as
        // optional.
        DurationMs = durationMs;
        ProbablyWaitedForUserInput = probablyWaitedForUserInput;
    }
}

/// <summary>公共 Bridge facade。Broker 会话选择/请求关联/协议字段细节封在此类内。</summary>
public sealed class BridgeClient : IBridgeClient
{
    private readonly BrokerHost _broker;

    public BridgeClient(BrokerHost broker)
    {
        _broker = broker;
    }

    /// <summary>当前选定项目面板会话的Hello 握手能力；未连接或未握手时为 null。</summary>
    public HelloData? Capabilities => _broker.GetCapabilities(BrokerTargetContext.Current);

    /// <summary>当前选定项目面板会话是否已握手、可调用 Bridge。</summary>
    public bool IsConnected => Capabilities != null;

    /// <summary>
    /// 调用一个 Bridge 操作。成功返回 data 解码成的 <typeparamref name="T"/>；
    /// 面板返回 error 时抛 <see cref="BridgeException"/>；超时抛 <see cref="TimeoutException"/>；
    /// 取消抛 <see cref="OperationCanceledException"/>；Broker/Bridge 传输链路问题分别抛业务或状态类异常。
    /// </summary>
    public async Task<T?> CallAsync<T>(
        string op,
        JsonElement? args = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Drops the duration and wait hint and returns only Data, which may be null.
        var detail = await CallDetailedAsync<T>(op, args, timeout, cancellationToken);
        return detail.Data;
    }

    /// <summary>调用并返回耗时/being-edit 提示等附带信息（供 MCP 工具展示）。</summary>
    public async Task<BridgeCallResult<T?>> CallDetailedAsync<T>(
        string op,
        JsonElement? args = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        IProgress<ProgressNotificationValue>? progress = null)
    {
        // Without an active lease the request cannot be addressed, so this fails with code
        // project_required before anything reaches the broker.
        TargetLease active = BrokerTargetContext.Current ?? throw new BridgeException("project_required", "An explicit project target is required.");
        var request = new BridgeRequest
        {
            Op = op,
            Args = args,
            TargetSessionId = active.PanelSessionId,
            ExpectedProjectGuid = active.ProjectGuid,
        };
        // A null timeout falls back to 30 seconds.
        var response = await _broker.ForwardAsync(
            request, timeout ?? TimeSpan.FromSeconds(30), cancellationToken,
            BrokerRuntime.ProgressSink(progress));
        return BrokerRuntime.Result<T>(response, op);
    }

    /// <summary>重新向面板发一次 hello，刷新并返回能力清单。</summary>
    public async Task<HelloData?> RefreshCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        // Uses a 5 second timeout instead of the 30 second default, and needs an active target
        // lease like any other call.
        return await CallAsync<HelloData>(
            "hello",
            BrokerRuntime.HelloArgs,
            TimeSpan.FromSeconds(5), cancellationToken);
    }
}
