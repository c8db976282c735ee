using System.IO.Pipes;
using System.Runtime.Versioning;

namespace RefDrop.Services;

/// <summary>
/// One RefDrop per user session: the first launch owns a named mutex and listens on a named pipe;
/// a later launch sends its command line (for now only "show") down the pipe and exits.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\RefDrop.SingleInstance";
    private const string PipeName = "RefDrop.SingleInstance";

    private readonly Mutex _mutex;
    private volatile bool _disposed;

    private SingleInstance(Mutex mutex) { _mutex = mutex; }

    /// <summary>Null when another RefDrop already owns the session.</summary>
    public static SingleInstance? TryClaim()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Delivers one command to the running instance; gives up after two seconds.</summary>
    public static void Send(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(command);
        }
        catch (Exception ex) { AppLog.Warn("single instance: send failed", ex.Message); }
    }

    /// <summary>Serves commands on a background thread, one connection at a time.</summary>
    public void StartServer(Action<string> onCommand)
    {
        var thread = new Thread(() =>
        {
            while (!_disposed)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    var line = reader.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line)) onCommand(line.Trim());
                }
                catch (Exception ex)
                {
                    AppLog.Warn("single instance: server error", ex.Message);
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "RefDrop.SingleInstance" };
        thread.Start();
    }

    public void Dispose()
    {
        _disposed = true;
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }
}
