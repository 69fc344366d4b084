/*
 * Runs scan requests one at a time through an unbounded channel that a single background
 * dispatcher reads. TryEnqueue rejects a request whose identity (full path, volume identity and
 * mode) is already queued or running, and that identity stays reserved until the dispatcher
 * finishes the request. Each running request gets a cancellation source linked to the queue-wide
 * one, so CancelCurrent, CancelCurrentIfRejected and disposal can all stop it. A failure,
 * including having no engine available, becomes a zeroed summary that carries the exception
 * message, so Completed fires once for each dequeued request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZenlaLor.Core;
using ZenlaLor.Scanning;

namespace App.Security;

public sealed partial class ScanQueue : IAsyncDisposable
{
    /// <summary>
    /// Checked before each scan starts and again by CancelCurrentIfRejected; a false result fails
    /// or cancels the request.
    /// </summary>
    private readonly Func<ScanRequest, bool> hasAvailableEngines;
    private readonly Channel<ScanRequest> channel;
    /// <summary>
    /// Holds both waiting and running requests, so Count includes the scan in progress.
    /// </summary>
    private readonly HashSet<string> pendingIdentities = [];
    /// <summary>
    /// Guards the pending set and the current request and token, which callers and the dispatcher
    /// share.
    /// </summary>
    private readonly object stateLock = new();
    private readonly CancellationTokenSource queueCancellation = new();
    private CancellationTokenSource? currentCancellation;
    private ScanRequest? currentRequest;
    private readonly Task dispatcher;
    private readonly IScanEngine scanner;

    public ScanQueue(IScanEngine scanner, Func<ScanRequest, bool> hasAvailableEngines)
    {
        this.scanner = scanner;
        this.hasAvailableEngines = hasAvailableEngines;
        channel = Channel.CreateUnbounded<ScanRequest>(new UnboundedChannelOptions { SingleReader = true });
        dispatcher = Task.Run(RunAsync);
    }

    public event Action<ScanRequest>? Started;
    public event Action<WorkerMessage>? Message;
    public event Action<ScanSummary>? Completed;

    public int Count
    {
        get { lock (stateLock) return pendingIdentities.Count; }
    }

    /// <summary>
    /// Trailing backslashes are trimmed, so "C:\Data\" and "C:\Data" produce the same identity.
    /// </summary>
    private static string Identity(ScanRequest request) =>
        Path.GetFullPath(request.Path).TrimEnd('\\') + '|' + request.VolumeIdentity + '|' + request.Mode;

    public bool TryEnqueue(ScanRequest request)
    {
        lock (stateLock)
        {
            string identity = Identity(request);
            // A false result from Add means an identical request is already pending; after
            // disposal begins, every request is refused.
            if (queueCancellation.IsCancellationRequested || !pendingIdentities.Add(identity))
            {
                return false;
            }

            if (channel.Writer.TryWrite(request))
            {
                return true;
            }

            // Releases the reservation when the write fails, for example after the writer has
            // completed, so a later retry is not rejected as a duplicate.
            pendingIdentities.Remove(identity);
            return false;
        }
    }

    public void CancelCurrent()
    {
        lock (stateLock)
        {
            currentCancellation?.Cancel();
        }
    }

    public void CancelCurrentIfRejected()
    {
        lock (stateLock)
        {
            // Only requests with a volume identity are re-checked; the rest keep running.
            if (currentRequest?.VolumeIdentity is not null && !hasAvailableEngines(currentRequest))
            {
                currentCancellation?.Cancel();
            }
        }
    }

    private async Task RunAsync()
    {
        try
        {
            // Cancelling the queue token ends this loop with OperationCanceledException, which the
            // outer catch swallows.
            await foreach (ScanRequest request in channel.Reader.ReadAllAsync(queueCancellation.Token))
            {
                ScanSummary summary;
                lock (stateLock)
                {
                    currentRequest = request;
                    // Linked so that queue-wide cancellation also stops the running scan.
                    currentCancellation = CancellationTokenSource.CreateLinkedTokenSource(queueCancellation.Token);
                }
                try
                {
                    Started?.Invoke(request);
                    // Throwing sends the no-engine case through the same catch, so it yields a
                    // failed summary.
                    if (!hasAvailableEngines(request))
                    {
                        throw new IOException(LiteralStrings.Eg());
                    }

                    summary = await scanner.ScanAsync(request, Broadcast, currentCancellation.Token);
                }
                catch (Exception exception)
                {
                    string scanId = Guid.NewGuid().ToString(LiteralStrings.bS());
                    summary = new ScanSummary(
                        scanId,
                        request.Path,
                        request.Origin,
                        DateTimeOffset.Now,
                        0d,
                        0L,
                        0L,
                        0L,
                        currentCancellation!.IsCancellationRequested,
                        exception.Message,
                        null,
                        new List<Finding>(),
                        0L,
                        0L,
                        0L,
                        0L);
                }
                finally
                {
                    lock (stateLock)
                    {
                        // Freed before Completed fires, so a handler can re-enqueue the same
                        // request.
                        pendingIdentities.Remove(Identity(request));
                        currentRequest = null;
                        currentCancellation?.Dispose();
                        currentCancellation = null;
                    }
                }

                Completed?.Invoke(summary);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Broadcast(WorkerMessage message)
    {
        Message?.Invoke(message);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes TryEnqueue refuse new work; the dispatcher is awaited before its
        // token source is disposed.
        queueCancellation.Cancel();
        channel.Writer.TryComplete();
        CancelCurrent();
        await dispatcher;
        queueCancellation.Dispose();
    }
}
