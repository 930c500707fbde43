using SelreTra.Mvvm;
using SelreTra.Services;
using SelreTra.ViewModels;

namespace SelreTra.Models;

public enum TransferStatus { Queued, Active, Completed, Skipped, Cancelled, Failed }

/// <summary>A file in the transfer queue.</summary>
public sealed class TransferItem : ObservableObject
{
    public required SessionViewModel Session { get; init; }
    public TransferDirection Direction { get; init; }
    public string DirectionText => Direction == TransferDirection.Upload ? "Upload" : "Download";
    public string LocalPath { get; init; } = "";
    public string RemotePath { get; init; } = "";
    public long Size { get; init; }
    public string SizeText => Format.Bytes(Size);
    public DateTime? SourceModifiedUtc { get; init; }

    /// <summary>What to do when the target exists, for this file alone: a retry resumes, synchronize overwrites.</summary>
    public ExistsAction? ExistsOverride { get; set; }

    public CancellationTokenSource? Cancellation { get; set; }

    private TransferStatus _status;
    public TransferStatus Status { get => _status; set { if (Set(ref _status, value)) OnPropertyChanged(nameof(Percent)); } }

    private string _error = "";
    public string Error { get => _error; set => Set(ref _error, value); }

    private string _note = "";
    public string Note { get => _note; set => Set(ref _note, value); }

    private long _transferred;
    private long _reported;

    /// <summary>The bytes so far, as last published on the UI thread.</summary>
    public long Transferred { get => _transferred; private set { if (Set(ref _transferred, value)) OnPropertyChanged(nameof(Percent)); } }

    public double Percent => Size <= 0 ? (Status == TransferStatus.Completed ? 100 : 0) : Math.Min(100, 100.0 * Transferred / Size);

    /// <summary>From the worker threads: only stored, so a fast transfer does not flood the UI.</summary>
    public void Report(long bytes) => Interlocked.Exchange(ref _reported, bytes);

    /// <summary>Publishes the progress; on the UI thread.</summary>
    public void Tick() => Transferred = Interlocked.Read(ref _reported);
}
