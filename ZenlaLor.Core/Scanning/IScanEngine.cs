/*
 * Defines an asynchronous scan contract that reports progress through a callback and supports
 * cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenlaLor.Core;

namespace ZenlaLor.Scanning;
public interface IScanEngine { Task<ScanSummary> ScanAsync(ScanRequest request, Action<WorkerMessage> progress, CancellationToken cancellation); }
