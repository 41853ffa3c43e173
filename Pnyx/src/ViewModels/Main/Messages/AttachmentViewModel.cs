/*
 * Turns one attachment URL into the state its view binds: LoadAsync resolves the media type, sets
 * one of the Is* flags and then clears IsLoading. Images are downloaded during load; other kinds
 * download only when Save or Open runs. The downloaded bytes are cached in _bytes and the written
 * file in _savedPath, so repeated saves and opens reuse one download and one file. Audio and video
 * players get OpenAsync as their action, so playing means downloading and opening in the system's
 * application.
 */
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Pnyx.Audio;
using Pnyx.Core.Media;
using Pnyx.Video;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Messages;

/// <summary>
/// A message's attachment, resolved through IMediaService: an image (a small thumbnail first, then
/// the bitmap, with a Save button), an audio or video player, or any other file with its name, size
/// and an Open button. Saving and opening download the file into the downloads folder first.
/// </summary>
public sealed partial class AttachmentViewModel : ViewModelBase
{
    /// <summary>
    /// Pixel width of the small image shown before the full bitmap finishes decoding.
    /// </summary>
    private const int ThumbnailWidth = 48;

    private readonly string _url;
    private readonly IMediaService _mediaService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IToastService _toastService;
    private readonly string _downloadFolder;
    /// <summary>
    /// Set only after a completed download and shared by load, save and open.
    /// </summary>
    private byte[]? _bytes;
    /// <summary>
    /// The file last written; reused while it still exists.
    /// </summary>
    private string? _savedPath;

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private bool _isImage;
    [ObservableProperty] private bool _isAudio;
    [ObservableProperty] private bool _isVideo;
    [ObservableProperty] private bool _isFile;
    [ObservableProperty] private Bitmap? _thumbnail;
    [ObservableProperty] private Bitmap? _bitmap;
    [ObservableProperty] private AudioPlayerViewModel? _audioPlayer;
    [ObservableProperty] private VideoPlayerViewModel? _videoPlayer;
    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private string _fileSizeText = string.Empty;

    /// <param name="downloadFolder">Where saved and opened files go; ~/Downloads when null.</param>
    public AttachmentViewModel(string url, IMediaService mediaService, IHttpClientFactory httpClientFactory,
        IToastService toastService, string? downloadFolder = null)
    {
        _url = url;
        _mediaService = mediaService;
        _httpClientFactory = httpClientFactory;
        _toastService = toastService;
        _downloadFolder = downloadFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        OpenCommand = new AsyncRelayCommand(OpenAsync);
    }

    public LucideIconKind FileIcon => LucideIconKind.Download;

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand OpenCommand { get; }

    /// <summary>
    /// Resolves the attachment and, for an image, downloads and decodes it; an image that fails to
    /// load shows as a file. Runs on the UI thread.
    /// </summary>
    public async Task LoadAsync()
    {
        MediaInfo info;
        try
        {
            info = await _mediaService.ResolveAsync(_url);
        }
        catch (Exception)
        {
            // If resolving throws, the last URL segment becomes the name with size 0 and the file
            // view: ".../files/report.pdf" gives "report.pdf" and "0 B".
            info = new MediaInfo(_url, _url.Split('/').Last(), 0, null, MediaType.File);
        }

        FileName = info.FileName;
        FileSizeText = FormatSize(info.SizeBytes);
        switch (info.MediaType)
        {
            case MediaType.Image:
                try
                {
                    byte[] bytes = await DownloadAsync();
                    // Both decodes run on the thread pool, and IsImage is set between them so the
                    // thumbnail can show while the full bitmap decodes.
                    Thumbnail = await Task.Run(() => Bitmap.DecodeToWidth(new MemoryStream(bytes), ThumbnailWidth));
                    IsImage = true;
                    Bitmap = await Task.Run(() => new Bitmap(new MemoryStream(bytes)));
                }
                catch (Exception)
                {
                    // Either a failed download or a failed decode lands here, even after IsImage
                    // was set, and the attachment shows as a file.
                    IsImage = false;
                    IsFile = true;
                }
                break;
            case MediaType.Audio:
                AudioPlayer = new AudioPlayerViewModel(info.FileName, OpenAsync);
                IsAudio = true;
                break;
            case MediaType.Video:
                VideoPlayer = new VideoPlayerViewModel(info.FileName, OpenAsync);
                IsVideo = true;
                break;
            default:
                IsFile = true;
                break;
        }

        IsLoading = false;
    }

    /// <summary>"0 B", "12.3 KB", "4.5 MB", ...</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double size = bytes;
        int unit = 0;
        // Divides by 1024 until below 1024 or at GB: 1536 gives "1.5 KB", 1048576 gives "1 MB",
        // and sizes of a TB or more stay in GB.
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        // Below 1024 the raw count prints, e.g. "512 B"; "0.#" drops a trailing zero.
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {units[unit]}";
    }

    private async Task SaveAsync()
    {
        try
        {
            string path = await SaveToDownloadsAsync();
            _toastService.Enqueue("Saved", path);
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Download failed", ex.Message);
        }
    }

    /// <summary>Downloads the file, then hands it to the system's default application.</summary>
    private async Task OpenAsync()
    {
        string path;
        try
        {
            path = await SaveToDownloadsAsync();
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Download failed", ex.Message);
            return;
        }

        try
        {
            // UseShellExecute hands the path to the desktop's default handler; any Process
            // returned is disposed at once.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception)
        {
            // The file is already written when opening fails, so the toast tells where it is.
            _toastService.Enqueue("Saved", path);
        }
    }

    /// <summary>Writes the file once under a name not yet taken there ("name (1).ext", ...).</summary>
    private async Task<string> SaveToDownloadsAsync()
    {
        // If the earlier file was deleted, the cached bytes are written again under a new free
        // name.
        if (_savedPath != null && File.Exists(_savedPath))
        {
            return _savedPath;
        }

        byte[] bytes = await DownloadAsync();
        Directory.CreateDirectory(_downloadFolder);
        // GetFileName keeps only the last path segment of the name, so the file is written
        // directly in the download folder.
        string name = Path.GetFileName(FileName ?? "attachment");
        string path = Path.Combine(_downloadFolder, name);
        // With "report.pdf" taken this tries "report (1).pdf", then "report (2).pdf", until a name
        // is free.
        for (int i = 1; File.Exists(path); i++)
        {
            path = Path.Combine(_downloadFolder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        }

        await File.WriteAllBytesAsync(path, bytes);
        _savedPath = path;
        return path;
    }

    private async Task<byte[]> DownloadAsync()
    {
        if (_bytes != null)
        {
            return _bytes;
        }

        // A fresh link is requested for the download; a null link throws, which Save and Open turn
        // into a toast and LoadAsync into the file view.
        string url = await _mediaService.GetFreshDownloadUrlAsync(_url)
            ?? throw new InvalidOperationException("The server gave no download link for this file.");
        using HttpClient http = _httpClientFactory.CreateClient("EvlatiaCharon");
        // Cached only on success; after a failure _bytes stays null and the next call downloads
        // again.
        _bytes = await http.GetByteArrayAsync(url);
        return _bytes;
    }
}
