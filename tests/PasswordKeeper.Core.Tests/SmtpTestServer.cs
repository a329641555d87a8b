using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace PasswordKeeper.Core.Tests;

/// <summary>
/// A real SMTP server on 127.0.0.1 and a free port, keeping every message it receives.
/// </summary>
public sealed class SmtpTestServer : IMessageStore, IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly List<MimeMessage> _messages = new();

    public int Port { get; }

    public SmtpTestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)))
            .Build();
        var services = new ServiceProvider();
        services.Add(this);
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
        lock (_messages) _messages.Add(message);
        return Task.FromResult(SmtpResponse.Ok);
    }

    /// <summary>
    /// The alerts are not awaited by the library: polls until at least the given count has
    /// arrived or ten seconds have passed, then returns what has arrived.
    /// </summary>
    public async Task<List<MimeMessage>> WaitForMessagesAsync(int count = 1)
    {
        for (int i = 0; i < 100 && Received().Count < count; i++)
        {
            await Task.Delay(100);
        }
        return Received();
    }

    public List<MimeMessage> Received()
    {
        lock (_messages) return _messages.ToList();
    }

    public void Dispose() => _stop.Cancel();
}
