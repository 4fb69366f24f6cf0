/*
 * Helpers that start each part of the program for the tests. They make a fresh setup pipe name,
 * find other built projects, pick a free loopback port, and start an owning broker with its HTTP
 * listener. They also launch HostPanel processes and poll the broker until enough panels report
 * ready. FakePanel performs the setup and session-pipe handshake itself and answers a few scripted
 * ops.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EtsMcp.BridgeContract;
using EtsMcp.Server;
using Microsoft.AspNetCore.Builder;

namespace EtsMcp.Tests;

/// <summary>Starts the parts of the program the way its README does, each test on its own setup pipe.</summary>
internal static class TestHost
{
    /// <summary>
    /// Twelve hex digits of a new Guid in "N" form give each test its own pipe, so brokers from
    /// different tests do not meet.
    /// </summary>
    public static string NewPipe() => "ets-t-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A built program of this repository, beside the tests' own build configuration.</summary>
    public static string Built(string project, string dll)
    {
        // The configuration is the name of the base directory's parent. For example, a base of
        // .../tests/EtsMcp.Tests/bin/Release/net10.0/ gives "Release". The search then walks up to
        // the folder holding EtsMcp.slnx and builds root/project/bin/Release/net10.0/dll.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = dir.Parent!.Name;
        while (!File.Exists(Path.Combine(dir.FullName, "EtsMcp.slnx")))
        {
            dir = dir.Parent!;
        }

        return Path.Combine(dir.FullName, project, "bin", configuration, "net10.0", dll);
    }

    public static int FreePort()
    {
        // Binding port 0 makes the OS pick a free port. The listener is stopped before returning,
        // so the caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An owning broker with its HTTP listener on a free loopback port; Stopped completes on POST /dashboard/stop.</summary>
    public static async Task<(BrokerHost Broker, WebApplication App, string Url, TaskCompletionSource Stopped)> StartListenerAsync()
    {
        var broker = new BrokerHost(NewPipe());
        await broker.StartAsync();
        var url = $"http://127.0.0.1:{FreePort()}";
        var stopped = new TaskCompletionSource();
        // The listener uses key "key-1", and its stop callback completes the returned Stopped
        // task. TrySetResult keeps a repeated stop from throwing.
        var app = HttpEndpoint.Build(broker, url, "key-1", () =>
        {
            stopped.TrySetResult();
            return Task.CompletedTask;
        });
        await app.StartAsync();
        return (broker, app, url, stopped);
    }

    public static Process StartStandIn(string pipe, string guid, string name, bool fileAccess = false)
    {
        // Standard error is redirected and read asynchronously with an empty handler, so the
        // child's error output is drained and a full pipe buffer cannot block it.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        foreach (var arg in new[] { Built("stubs/HostPanel", "HostPanel.dll"), "--pipe", pipe, "--project-guid", guid, "--project-name", name })
        {
            start.ArgumentList.Add(arg);
        }

        if (fileAccess)
        {
            start.ArgumentList.Add("--allow-file-access");
        }

        var process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    public static async Task WaitReadyAsync(BrokerHost broker, int count)
    {
        // Polls up to 200 times at 100 ms intervals, so about 20 seconds plus the time of the
        // calls. It returns as soon as at least count projects are Ready.
        for (var tries = 0; tries < 200; tries++)
        {
            if ((await broker.ListProjectsAsync(CancellationToken.None)).Projects.Count(p => p.Ready) >= count)
            {
                return;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"{count} ready panels did not appear.");
    }

    public static void Stop(params Process[] processes)
    {
        foreach (var process in processes)
        {
            // Kills the whole process tree and waits for the exit, so no panel stays attached
            // after the test.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }
}

/// <summary>
/// A scripted panel for the broker paths the stand-in never takes: "fail" answers an error,
/// "slow" never answers, "interim" sends a progress line before its answer.
/// </summary>
internal sealed class FakePanel : IAsyncDisposable
{
    /// <summary>
    /// The session pipe, opened in AttachAsync and closed by DisposeAsync.
    /// </summary>
    private NamedPipeClientStream? _pipe;

    /// <summary>
    /// Completes with the id carried by the first Cancel request the panel receives.
    /// </summary>
    public TaskCompletionSource<int> Cancelled { get; } = new();

    public static async Task<FakePanel> AttachAsync(string pipeName, string? guid)
    {
        // Sets up through the broker's setup pipe in the panel role. The result supplies the
        // session pipe name, session id and attach token used next.
        var setup = (await BrokerHost.TrySetupAsync(pipeName,
            new SetupRequest(BrokerRoles.Panel, "fake", BrokerProtocol.SetupVersion, guid, "Fake"), CancellationToken.None))!;
        var panel = new FakePanel { _pipe = new NamedPipeClientStream(".", setup.SessionPipe!, PipeDirection.InOut, PipeOptions.Asynchronous) };
        await panel._pipe.ConnectAsync(5000);
        // The attach request must be the first line on the session pipe. One line, the attach
        // reply, is then read unchecked before requests are answered.
        await BridgeLineWriter.WriteMessageAsync(panel._pipe,
            new SessionAttachRequest(setup.SessionId!, BrokerRoles.Panel, setup.AttachToken!, BridgeProtocol.ProtocolVersion), CancellationToken.None);
        var reader = new BridgeLineReader(panel._pipe);
        await reader.ReadLineAsync(CancellationToken.None);
        // The answer loop runs without being awaited and ends when the reader returns null, for
        // example once DisposeAsync closes the pipe.
        _ = panel.AnswerAsync(reader, guid);
        return panel;
    }

    private async Task AnswerAsync(BridgeLineReader reader, string? guid)
    {
        while (await reader.ReadLineAsync(CancellationToken.None) is { } line)
        {
            var request = BridgeJson.Deserialize<BridgeRequest>(line);
            // Every answer starts as a success with the request's id and a fixed 7 ms duration,
            // which the tests assert.
            var answer = new BridgeResponse { Id = request.Id, Ok = true, DurationMs = 7 };
            switch (request.Op)
            {
                // Hello reports the guid given to AttachAsync, so a null guid gives a panel with
                // no project.
                case BridgeOps.Hello:
                    answer.Data = JsonSerializer.SerializeToElement(new HelloData { ProtocolVersion = BridgeProtocol.ProtocolVersion, ProjectGuid = guid, ProjectName = "Fake" }, BridgeJson.Options);
                    break;
                // Cancel and "slow" skip the final write, so neither gets any answer.
                case BridgeOps.Cancel:
                    Cancelled.TrySetResult(request.Args!.Value.Deserialize<CancelArgs>(BridgeJson.Options)!.Id);
                    continue;
                case "slow":
                    continue;
                case "fail":
                    answer.Ok = false;
                    answer.ProbablyWaitedForUserInput = true;
                    answer.Error = new BridgeError { Code = BridgeErrorCodes.ValidationFailed, Message = "refused" };
                    break;
                case "interim":
                    // An interim response with the same id is written before the final answer.
                    await BridgeLineWriter.WriteMessageAsync(_pipe!, new BridgeResponse
                    {
                        Id = request.Id, Ok = true, Interim = true,
                        Data = JsonSerializer.SerializeToElement(new InterimNoticeData { Op = "interim", RunningMs = 5, Message = "half way" }, BridgeJson.Options),
                    }, CancellationToken.None);
                    answer.Data = JsonSerializer.SerializeToElement(new RenameData { Puid = "1", Name = "done" }, BridgeJson.Options);
                    break;
            }

            // Ops not matched by the switch fall through to here and get the plain success answer
            // with no data.
            await BridgeLineWriter.WriteMessageAsync(_pipe!, answer, CancellationToken.None);
        }
    }

    /// <summary>
    /// Closing the pipe ends the answer loop.
    /// </summary>
    public async ValueTask DisposeAsync() => await _pipe!.DisposeAsync();
}
