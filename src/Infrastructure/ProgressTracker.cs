using TelneBex.Domain;

namespace TelneBex.Infrastructure;

/// <summary>
/// One overall percent across a list of downloads: each file holds an equal share, filled by its
/// bytes when the size is known. A report goes out only when the percent changes.
/// </summary>
public sealed class ProgressTracker
{
    private const double MB = 1024.0 * 1024.0;

    private readonly IProgress<OperationProgress>? _progress;
    private readonly int _files;
    private readonly string _label;

    private int _completed;
    private long _total = -1;
    private long _done;
    private int _lastPercent = -1;

    public ProgressTracker(IProgress<OperationProgress>? progress, int files, string label)
    {
        _progress = progress;
        _files = Math.Max(files, 1);
        _label = label;
    }

    /// <summary>total is -1 when the size is unknown; have is what a resumed download already holds.</summary>
    public void StartFile(long total, long have)
    {
        _total = total;
        _done = have;
        Report();
    }

    public void Advance(long bytes)
    {
        _done += bytes;
        Report();
    }

    public void CompleteFile()
    {
        _completed = Math.Min(_completed + 1, _files);
        _total = -1;
        _done = 0;
        Report();
    }

    private void Report()
    {
        if (_progress == null) return;

        double fileShare = _total > 0 ? Math.Min(1.0, (double)_done / _total) : 0;
        int percent = (int)((_completed + fileShare) * 100 / _files);
        if (percent == _lastPercent) return;
        _lastPercent = percent;

        // Several files show a count; a single one shows its megabytes.
        string text = _files > 1
            ? $"{_label}: {_completed}/{_files}"
            : _total > 0
                ? $"{_label}: {_done / MB:0.0}/{_total / MB:0.0} МБ"
                : $"{_label}: {_done / MB:0.0} МБ";
        _progress.Report(new OperationProgress(percent, text));
    }
}
