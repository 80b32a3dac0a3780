/*
 * Keeps recent activity lines in memory for display and, while a directory is set, appends them to
 * one UTF-8 file per UTC day in that directory. Add puts each line into a bounded history under a
 * lock and bumps a revision that TryReadRecent compares, so readers only get changes. Add also
 * queues the line for a background loop that the constructor starts. That loop batches entries and
 * writes them, and DisposeAsync completes the queue and waits for the loop to finish.
 */
using System.IO;
using System.Text;
using System.Threading.Channels;

namespace AldaRio.Client;

internal sealed class ClientActivityLog : IAsyncDisposable
{
    private const int HistoryLimit = 300;
    private readonly Task _writer;
    private Destination? _destination;
    private long _revision;
    private readonly object _historyLock = new();
    private readonly Queue<string> _history = new(HistoryLimit);
    /// <summary>
    /// When the writer falls behind, the oldest of up to 2048 queued entries are discarded, so Add
    /// never blocks.
    /// </summary>
    private readonly Channel<DiskEntry> _diskQueue = Channel.CreateBounded<DiskEntry>(
        new BoundedChannelOptions(2048)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest,
        });

    public ClientActivityLog()
    {
        _writer = Task.Run(WriteLoopAsync);
    }

    /// <summary>
    /// A new Destination is made only when the directory text changes, because the write loop
    /// matches destinations by reference and skips entries queued for a replaced one; null turns
    /// disk logging off.
    /// </summary>
    public void SetDirectory(string? directory)
    {
        if (!string.Equals(Volatile.Read(ref _destination)?.Directory, directory, StringComparison.Ordinal))
            Volatile.Write(ref _destination, directory is null ? null : new Destination(directory));
    }

    public void Add(string line)
    {
        // Over-long lines become their first 8192 characters plus "...", 8195 in all.
        if (line.Length > 8192) line = line[..8192] + "...";
        lock (_historyLock)
        {
            if (_history.Count == HistoryLimit) _history.Dequeue();
            _history.Enqueue(line);
            _revision++;
        }

        // The entry records the destination and UTC date at the moment of Add, so a line goes to
        // the file of the day it was logged even if it is written later.
        var destination = Volatile.Read(ref _destination);
        if (destination is not null)
            _diskQueue.Writer.TryWrite(new DiskEntry(destination, DateOnly.FromDateTime(DateTime.UtcNow), line));
    }

    /// <summary>
    /// Returns false and an empty array when the caller's revision is already current; otherwise it
    /// stores the new revision in it and returns the whole history, newest first.
    /// </summary>
    public bool TryReadRecent(ref long revision, out string[] lines)
    {
        lock (_historyLock)
        {
            if (revision == _revision)
            {
                lines = [];
                return false;
            }

            revision = _revision;
            lines = [.. _history];
        }
        Array.Reverse(lines);
        return true;
    }

    private async Task WriteLoopAsync()
    {
        var reader = _diskQueue.Reader;
        var batch = new List<DiskEntry>(128);
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            // The pause lets more entries gather, so one append can cover up to 128 lines.
            await Task.Delay(100).ConfigureAwait(false);
            batch.Clear();
            while (batch.Count < 128 && reader.TryRead(out var entry)) batch.Add(entry);
            foreach (var group in batch.GroupBy(entry => (entry.Destination, entry.Date)))
            {
                var (destination, date) = group.Key;
                // Entries queued before SetDirectory changed or cleared the directory are dropped
                // here.
                if (!ReferenceEquals(destination, Volatile.Read(ref _destination))) continue;
                // Only I/O and access errors are swallowed, losing that group; any other exception
                // ends the loop and surfaces when DisposeAsync awaits it.
                try
                {
                    Directory.CreateDirectory(destination.Directory);
                    var path = Path.Combine(destination.Directory, $"client-{date:yyyyMMdd}.log");
                    var content = string.Join(Environment.NewLine, group.Select(entry => entry.Line))
                        + Environment.NewLine;
                    await File.AppendAllTextAsync(path, content, Encoding.UTF8).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer makes WaitToReadAsync return false once the queue is empty, so
        // awaiting the loop waits for the remaining entries.
        _diskQueue.Writer.TryComplete();
        await _writer.ConfigureAwait(false);
    }

    private sealed class Destination(string directory)
    {
        public string Directory { get; } = directory;
    }

    private sealed record DiskEntry(Destination Destination, DateOnly Date, string Line);
}
