// A small replacement of the SystemHarness package, which no registry here serves. The clipboard, the screen and OCR
// are devices of a desktop session; only their contracts are here, and the Windows back-ends are not part of it.
namespace SystemHarness;

public interface IClipboard
{
    Task<string?> GetTextAsync(CancellationToken cancellationToken = default);
    Task SetTextAsync(string text, CancellationToken cancellationToken = default);
    Task<byte[]?> GetImageAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>?> GetFileDropListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetAvailableFormatsAsync(CancellationToken cancellationToken = default);
}

public sealed class Screenshot : IDisposable
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Bytes { get; init; } = [];

    public Task SaveAsync(string path, CancellationToken cancellationToken = default) => File.WriteAllBytesAsync(path, Bytes, cancellationToken);

    public void Dispose()
    {
    }
}

public interface IScreen
{
    Task<Screenshot> CaptureAsync(CancellationToken cancellationToken = default);
    Task<Screenshot> CaptureRegionAsync(int x, int y, int width, int height, CancellationToken cancellationToken = default);
    Task<Screenshot> CaptureWindowAsync(string titleOrHandle, CancellationToken cancellationToken = default);
    Task<Screenshot> CaptureMonitorAsync(int monitorIndex, CancellationToken cancellationToken = default);
}

public sealed class OcrOptions
{
    public string Language { get; set; } = "en";
}

public sealed record OcrRect(double X, double Y, double Width, double Height);

public sealed record OcrLine(string Text, OcrRect BoundingRect);

public sealed record OcrResult(string Text, IReadOnlyList<OcrLine> Lines);

public interface IOcr
{
    Task<OcrResult> RecognizeScreenAsync(OcrOptions options, CancellationToken cancellationToken = default);
    Task<OcrResult> RecognizeRegionAsync(int x, int y, int width, int height, OcrOptions options, CancellationToken cancellationToken = default);
    Task<OcrResult> RecognizeImageAsync(byte[] image, OcrOptions options, CancellationToken cancellationToken = default);
}
