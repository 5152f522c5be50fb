/*
 * The download list: keeps the items in queue order, starts Queued items in that order while fewer
 * than MaxConcurrentDownloads run, and carries out the list's commands (pause, resume, cancel,
 * retry, remove, move, the two confirmations). A running download stops through its own token;
 * what asked for the stop decides the status it ends in. Every change is saved to the list file,
 * so a new manager on the same folder picks the list up again, and a speed sampler measures the
 * running items about once a second for the main window's summary.
 */
namespace SelroRex.Core;

/// <summary>The queue of downloads behind the main window.</summary>
public sealed class DownloadManager
{
    /// <summary>Why a running download was asked to stop, which decides how it ends.</summary>
    private enum StopReason { None, Pause, Cancel, Remove, Shutdown }

    private sealed class Run
    {
        public readonly CancellationTokenSource Cts = new();
        public StopReason Stop;
        public Task Task = Task.CompletedTask;
        public long LastBytes;
    }

    private readonly DownloadEngine _engine;
    private readonly Func<AppSettings> _settings;
    private readonly string _listFile;
    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private readonly List<DownloadItem> _items;
    private readonly Dictionary<Guid, Run> _running = new();
    private readonly Timer _speedTimer;
    private DateTime _lastSample = DateTime.UtcNow;
    private bool _stopping;

    /// <param name="engine">Builds the engine, given the callback that saves an item.</param>
    /// <param name="settings">Read each time the queue starts downloads, so saved settings apply at once.</param>
    /// <param name="listFile">The saved list, read back here.</param>
    public DownloadManager(Func<Action<DownloadItem>, DownloadEngine> engine, Func<AppSettings> settings, string listFile)
    {
        _engine = engine(_ => Save());
        _settings = settings;
        _listFile = listFile;
        _items = JsonFiles.Read<List<DownloadItem>>(listFile) ?? new();
        // A download that was running when the app closed goes back into the queue.
        foreach (var item in _items.Where(i => i.IsActive))
            item.Status = DownloadStatus.Queued;
        _speedTimer = new Timer(_ => SampleSpeed(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Pump();
    }

    /// <summary>A snapshot of the items in queue order, safe to read while downloads run.</summary>
    public IReadOnlyList<DownloadItem> Items { get { lock (_gate) return _items.ToList(); } }

    /// <summary>Appends the item to the list, Queued when startNow, otherwise Paused.</summary>
    public void Add(DownloadItem item, bool startNow)
    {
        item.Status = startNow ? DownloadStatus.Queued : DownloadStatus.Paused;
        lock (_gate) _items.Add(item);
        Changed();
    }

    /// <summary>Stops a running item, keeping its data, or holds back a queued one.</summary>
    public void Pause(Guid id) => Act(id, (item, run) =>
    {
        if (run is not null) Stop(run, StopReason.Pause);
        else if (item.Status == DownloadStatus.Queued) item.Status = DownloadStatus.Paused;
    });

    /// <summary>Queues a paused item again; it continues from its kept data.</summary>
    public void Resume(Guid id) => Act(id, (item, run) =>
    {
        if (run is null && item.Status == DownloadStatus.Paused) item.Status = DownloadStatus.Queued;
    });

    /// <summary>Ends the item as Cancelled and deletes its staged data, now or when its run has stopped.</summary>
    public void Cancel(Guid id) => Act(id, (item, run) =>
    {
        if (run is not null) Stop(run, StopReason.Cancel);
        else if (item.Status != DownloadStatus.Completed)
        {
            Discard(item);
            item.Status = DownloadStatus.Cancelled;
        }
    });

    /// <summary>Queues a failed or cancelled item again; a failed one resumes from its staged data,
    /// with its restarts counted afresh so a file that kept changing can restart from zero.</summary>
    public void Retry(Guid id) => Act(id, (item, run) =>
    {
        if (run is not null || item.Status is not (DownloadStatus.Failed or DownloadStatus.Cancelled)) return;
        item.Restarts = 0;
        item.Message = null;
        item.Status = DownloadStatus.Queued;
    });

    /// <summary>Takes the item off the list and deletes its staged data; a completed file stays.</summary>
    public void Remove(Guid id) => Act(id, (item, run) =>
    {
        _items.Remove(item);
        if (run is not null) Stop(run, StopReason.Remove);
        else if (item.Status != DownloadStatus.Completed) _engine.DeleteStaging(item);
    });

    /// <summary>Moves the item one place up (-1) or down (+1) in the start order, within the list.</summary>
    public void Move(Guid id, int delta) => Act(id, (item, _) =>
    {
        var index = _items.IndexOf(item);
        var target = Math.Clamp(index + delta, 0, _items.Count - 1);
        _items.RemoveAt(index);
        _items.Insert(target, item);
    });

    /// <summary>Allows plain HTTP for an item that waits for that consent, and queues it again.</summary>
    public void ConfirmInsecureHttp(Guid id) => Act(id, (item, run) =>
    {
        if (!WaitsFor(item, run, ConfirmationKind.InsecureHttp)) return;
        item.AllowInsecureHttp = true;
        Requeue(item);
    });

    /// <summary>Replaces the existing file, or keeps both by saving under the first free name; the
    /// engine then finalizes the data it already staged.</summary>
    public void ResolveOverwrite(Guid id, bool overwrite) => Act(id, (item, run) =>
    {
        if (!WaitsFor(item, run, ConfirmationKind.Overwrite)) return;
        if (overwrite) item.OverwriteConfirmed = true;
        else
        {
            item.FileName = Path.GetFileName(FileNameSanitizer.UniquePath(item.Directory, item.FileName ?? "download"));
            item.FileNameChosenByUser = true;
        }
        Requeue(item);
    });

    /// <summary>Starts Queued items in list order while fewer than the allowed number run.</summary>
    public void Pump()
    {
        lock (_gate)
        {
            if (_stopping) return;
            var settings = _settings();
            foreach (var item in _items)
            {
                if (_running.Count >= settings.MaxConcurrentDownloads) break;
                if (item.Status != DownloadStatus.Queued || _running.ContainsKey(item.Id)) continue;
                var run = new Run { LastBytes = item.DurableBytes() };
                _running[item.Id] = run;
                item.Status = DownloadStatus.Connecting;
                var connections = settings.ConnectionsPerDownload;
                run.Task = Task.Run(() => RunAsync(item, run, connections));
            }
        }
    }

    /// <summary>At exit: stops the running downloads, waits briefly for them and saves them as
    /// Queued, so they continue at the next start.</summary>
    public void Shutdown()
    {
        Task[] tasks;
        lock (_gate)
        {
            _stopping = true;
            foreach (var run in _running.Values) Stop(run, StopReason.Shutdown);
            tasks = _running.Values.Select(r => r.Task).ToArray();
        }
        _speedTimer.Dispose();
        Task.WaitAll(tasks, TimeSpan.FromSeconds(5));
        Save();
    }

    private async Task RunAsync(DownloadItem item, Run run, int connections)
    {
        try
        {
            // Completed and NeedsConfirmation stay as the engine leaves them.
            await _engine.RunAsync(item, connections, run.Cts.Token).ConfigureAwait(false);
        }
        catch (Exception) when (run.Cts.IsCancellationRequested)
        {
            // The data goes before the status changes, so a Cancelled item never has any left.
            if (run.Stop is StopReason.Cancel or StopReason.Remove) Discard(item);
            item.Status = run.Stop switch
            {
                StopReason.Pause => DownloadStatus.Paused,
                StopReason.Shutdown => DownloadStatus.Queued,
                _ => DownloadStatus.Cancelled,
            };
        }
        catch (DownloadException ex)
        {
            item.Status = DownloadStatus.Failed;
            item.Message = ex.Message;
            Log.Warn($"Download failed ({ex.Kind}) for {UrlPolicy.Redact(item.Url)}: {ex.Message}");
        }
        catch (Exception ex)
        {
            item.Status = DownloadStatus.Failed;
            item.Message = "Unexpected error: " + ex.Message;
            Log.Error($"Download crashed for {UrlPolicy.Redact(item.Url)}: {ex}");
        }
        finally
        {
            item.SpeedBytesPerSecond = 0;
            item.Eta = null;
            lock (_gate) _running.Remove(item.Id);
            run.Cts.Dispose();
            Changed();
        }
    }

    /// <summary>Finds the item, applies a command under the list's lock, then saves and pumps.</summary>
    private void Act(Guid id, Action<DownloadItem, Run?> command)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            command(item, _running.GetValueOrDefault(id));
        }
        Changed();
    }

    private static void Stop(Run run, StopReason reason)
    {
        run.Stop = reason;
        run.Cts.Cancel();
    }

    /// <summary>True when the item is stopped and waits for this kind of confirmation.</summary>
    private static bool WaitsFor(DownloadItem item, Run? run, ConfirmationKind kind) =>
        run is null && item.Status == DownloadStatus.NeedsConfirmation && item.Confirmation == kind;

    private static void Requeue(DownloadItem item)
    {
        item.Confirmation = ConfirmationKind.None;
        item.Message = null;
        item.Status = DownloadStatus.Queued;
    }

    /// <summary>Deletes the staged data and forgets what it was, so a retry starts from scratch.</summary>
    private void Discard(DownloadItem item)
    {
        item.Restarts = 0;
        _engine.ResetProgress(item, disableRanges: false);
    }

    private void Changed()
    {
        Save();
        Pump();
    }

    private void Save()
    {
        try
        {
            var snapshot = Items;
            lock (_saveGate) JsonFiles.WriteAtomic(_listFile, snapshot);
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't save the download list: " + ex.Message);
        }
    }

    /// <summary>Speed from committed plus live bytes since the last sample; ETA from what is left.</summary>
    private void SampleSpeed()
    {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastSample).TotalSeconds;
        _lastSample = now;
        if (seconds <= 0) return;
        List<(DownloadItem Item, Run Run)> running;
        lock (_gate)
            running = _items.Where(i => _running.ContainsKey(i.Id)).Select(i => (i, _running[i.Id])).ToList();
        foreach (var (item, run) in running)
        {
            var bytes = item.DurableBytes() + Interlocked.Read(ref item.LiveBytes);
            // A reset (restart from zero) moves the count backwards; that is no speed.
            var speed = Math.Max(0, bytes - run.LastBytes) / seconds;
            run.LastBytes = bytes;
            item.SpeedBytesPerSecond = speed;
            item.Eta = speed > 0 && item.TotalSize is { } total ? TimeSpan.FromSeconds(Math.Max(0, total - bytes) / speed) : null;
        }
    }
}
