using System.Net;
using System.Net.Sockets;
using FortuneKit.LocalAi;
using Xunit;

/// <summary>Resolve reads and writes process-wide folders and variables, so these tests run one at a time.</summary>
[CollectionDefinition("process environment", DisableParallelization = true)]
public class ProcessEnvironmentCollection;

/// <summary>
/// A temp folder that stands in for LocalApplicationData (XDG_DATA_HOME on Linux) and the shared
/// models folder, so no test touches the real user's folders.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public const string ModelEnvVarName = "FORTUNEKIT_TEST_MODEL";
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("fortunekit-").FullName;
    public string Shared => Path.Combine(Root, "shared");
    public string Legacy => Path.Combine(Root, "data", "TestApp", "models");

    public LocalAiOptions Options(string? url = null, string? sha256 = null, long sizeBytes = 0) =>
        new("TestApp", "FORTUNEKIT_TEST_DISABLE", ModelEnvVarName, "model.gguf", url, sha256, sizeBytes, Shared);

    public static string WriteFile(string directory, string name)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, name);
        File.WriteAllText(path, "gguf");
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Environment.SetEnvironmentVariable(ModelEnvVarName, null);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Serves one body on a free 127.0.0.1 port; with <c>stall</c> it sends half the body and then
/// waits until disposed.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public LoopbackServer(byte[] body, int status = 200, bool stall = false)
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/model.gguf";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(() => ServeAsync(body, status, stall));
    }

    public string Url { get; }
    public int Requests { get; private set; }

    private async Task ServeAsync(byte[] body, int status, bool stall)
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                Requests++;
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body.AsMemory(0, stall ? body.Length / 2 : body.Length));
                if (stall)
                {
                    await context.Response.OutputStream.FlushAsync();
                    await Task.Delay(Timeout.Infinite, _stop.Token);
                }

                context.Response.Close();
            }
        }
        catch
        {
            // The listener stopped or the client went away.
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
