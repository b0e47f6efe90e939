/*
 * Runs a Unix domain socket server at the library's default socket path, so tests can inspect what
 * the socket exporter sends. A background loop accepts connections, and each connection's reader
 * parses every line as JSON into a shared list. Next takes matching records from that list by
 * their ".name", and the readers and Next coordinate through a lock with Monitor.Wait and
 * PulseAll. Dispose closes the sockets and removes the socket file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenTelemetry.Audit.Geneva.Tests;

/// <summary>
/// Listens at the library's default socket path and collects the JSON lines written to it.
/// </summary>
internal sealed class SocketListener : IDisposable
{
    /// <summary>
    /// This path must equal the default endpoint the library connects to, as its error message for
    /// a missing file shows.
    /// </summary>
    internal const string SocketPath = "/var/run/mdsd/default_fluent.socket";

    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly ConcurrentBag<Socket> _connections = new();
    /// <summary>
    /// Guarded by locking on the list itself, which is also the monitor that readers pulse.
    /// </summary>
    private readonly List<JsonElement> _records = new();

    public SocketListener()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SocketPath));
        // Binding fails if a file already exists at the path, so any leftover socket file is
        // removed first.
        File.Delete(SocketPath);
        _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        _listener.Listen();
        // The accept loop runs in the background for as long as the listener is open.
        Task.Run(AcceptAsync);
    }

    /// <summary>
    /// Takes the first record of the table that has arrived, waiting for one up to the timeout
    /// (10 seconds by default).
    /// </summary>
    public JsonElement Next(string table, double timeoutSeconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        lock (_records)
        {
            while (true)
            {
                // Records are matched by their ".name" table, and only the first match is removed,
                // so later records of the same table stay queued in arrival order.
                int index = _records.FindIndex(record => record.GetProperty(".name").GetString() == table);
                if (index >= 0)
                {
                    var record = _records[index];
                    _records.RemoveAt(index);
                    return record;
                }

                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    throw new TimeoutException($"No {table} record arrived.");
                }

                // Waiting releases the lock so readers can add records. It returns on a pulse or
                // when the time left runs out, and the loop then checks again.
                Monitor.Wait(_records, left);
            }
        }
    }

    public void Dispose()
    {
        // Closing the listener makes the pending AcceptAsync throw, which ends the accept loop.
        _listener.Dispose();
        foreach (var connection in _connections)
        {
            connection.Dispose();
        }

        File.Delete(SocketPath);
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var connection = await _listener.AcceptAsync();
                _connections.Add(connection);
                _ = Task.Run(async () =>
                {
                    // Each connection gets its own reading task, and each line it reads is one
                    // JSON record.
                    using var reader = new StreamReader(new NetworkStream(connection));
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        lock (_records)
                        {
                            _records.Add(JsonDocument.Parse(line).RootElement);
                            // Wakes every Next call that is waiting, since any of them may be
                            // waiting for this table.
                            Monitor.PulseAll(_records);
                        }
                    }
                });
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
            // The listener was disposed.
        }
    }
}

/// <summary>
/// Runs the tests of a class in the order of their names.
/// </summary>
public class ByNameOrderer : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal comparison gives a fixed order by method name, which the test class relies on.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases)
        where TTestCase : ITestCase
        => testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
}
