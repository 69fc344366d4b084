using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Security;

namespace ZenlaLor.Infrastructure;

/// <summary>
/// An STA worker thread that owns one SAPI 5 <c>SpVoice</c>. All voice work happens on that
/// thread; calls from anywhere funnel through a queue. Speech is asynchronous on the synthesis
/// engine's own threads, so the STA loop is only as busy as the work it is asked to do.
/// </summary>
public sealed class SpeechService : IDisposable
{
    private readonly Thread thread;
    /// <summary>
    /// Bounded at 16 pending actions; TryAdd without a timeout drops a request when the queue is
    /// full instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<Action<dynamic>> work = new(16);
    private readonly TaskCompletionSource<IReadOnlyList<LocalizedItem>> voices =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool disposed;

    /// <summary>The available voices, enumerated once on the speech thread at start-up.</summary>
    public Task<IReadOnlyList<LocalizedItem>> Voices => voices.Task;

    /// <summary>
    /// Cancels speech already queued or still synthesising. Text handed to the engine after this
    /// call is unaffected, so callers that re-speak after a stop are not silenced.
    /// </summary>
    public void Stop()
    {
        if (!disposed)
        {
            // Flag 3 combines asynchronous speaking with purge-before-speak, so an empty utterance
            // discards whatever the engine is still speaking or has pending.
            work.TryAdd(voice => voice.Speak(string.Empty, 3));
        }
    }

    public SpeechService()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "ZenlaLor speech" };
        // SAPI automation objects are created and used on this single-threaded apartment, so every
        // call on the voice goes through this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void Run()
    {
        // SAPI is a COM automation endpoint with no .NET type here, so it is bound dynamically.
        dynamic? voice = null;
        try
        {
            var type = Type.GetTypeFromProgID("SAPI.SpVoice")!;
            voice = Activator.CreateInstance(type)!;

            var tokens = voice!.GetVoices();
            try
            {
                // Enumerate once on the STA thread, reading each token's culture attribute.
                var list = new List<LocalizedItem>();
                for (var i = 0; i < tokens.Count; i++)
                {
                    dynamic token = tokens.Item(i);
                    try
                    {
                        var language = string.Empty;
                        try
                        {
                            // Language holds semicolon-separated LCIDs in hex; the first token
                            // is the voice's primary culture, e.g. "409;409" -> culture "en-US".
                            if (int.TryParse(((string)token.GetAttribute("Language"))
                                    .Split(';')[0],
                                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lcid))
                            {
                                // An LCID with no known culture throws CultureNotFoundException,
                                // and the language is then left empty.
                                language = CultureInfo.GetCultureInfo(lcid).Name;
                            }
                        }
                        catch (Exception ex) when (ex is COMException or
                            CultureNotFoundException)
                        {
                        }

                        // A voice is still listed when its language cannot be read; only its
                        // language is empty.
                        list.Add(new LocalizedItem((string)token.Id,
                            (string)token.GetDescription(), language));
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(token);
                    }
                }

                // The voice list is published before any queued work runs, so awaiting Voices
                // never depends on speech.
                voices.TrySetResult(list);
            }
            finally
            {
                Marshal.FinalReleaseComObject(tokens);
            }

            foreach (var action in work.GetConsumingEnumerable())
            {
                try
                {
                    // A COM failure in one action is caught here so the loop keeps serving later
                    // requests.
                    action(voice);
                }
                catch (COMException)
                {
                    // A failed speak should never kill the loop; stale tokens are normal.
                }
            }

            // Purge any speech still playing before the voice is released.
            voice.Speak(string.Empty, 3);
        }
        catch (Exception)
        {
            // Voice unavailable: report no voices.
            voices.TrySetResult(Array.Empty<LocalizedItem>());
        }
        finally
        {
            // The voice is null when creating it failed, so there is nothing to release.
            if (voice != null && Marshal.IsComObject(voice))
            {
                Marshal.FinalReleaseComObject(voice);
            }
        }
    }

    public void Speak(string text, string? id = null)
    {
        if (disposed)
        {
            return;
        }

        // Voice lookup runs on the speech thread because the tokens belong to that apartment.
        work.TryAdd(voice =>
        {
            // A null or empty id keeps whichever voice was last selected, since the selection
            // persists on the shared voice.
            if (!string.IsNullOrEmpty(id))
            {
                dynamic tokens = voice.GetVoices();
                try
                {
                    for (var i = 0; i < tokens.Count; i++)
                    {
                        dynamic candidate = tokens.Item(i);
                        try
                        {
                            if ((string)candidate.Id == id)
                            {
                                voice.Voice = candidate;
                                break;
                            }
                        }
                        finally
                        {
                            Marshal.FinalReleaseComObject(candidate);
                        }
                    }
                }
                finally
                {
                    Marshal.FinalReleaseComObject(tokens);
                }
            }

            // Flag 3 is asynchronous with purge, so new text interrupts earlier speech rather than
            // waiting behind it.
            voice.Speak(text, 3);
        });
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before completing the queue so later Speak and Stop calls return instead of adding
        // to a completed collection.
        disposed = true;
        // Ends the consuming loop once the queued actions have run, which leads to the final purge
        // and the release of the voice.
        work.CompleteAdding();
        // The wait is capped at 3000 ms because the thread is a background thread and must not
        // stall shutdown if the engine hangs.
        thread.Join(millisecondsTimeout: 3000);
    }
}
