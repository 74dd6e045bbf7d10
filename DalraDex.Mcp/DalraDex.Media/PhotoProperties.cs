using System.Globalization;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace DalraDex.Media;

/// <summary>
/// The facts a photo records about itself: when it was taken, where, and with which camera,
/// read from its EXIF through MetadataExtractor.
/// </summary>
public static class PhotoProperties
{
    /// <summary>
    /// Decided by extension alone and ignoring case, so ".JPG" counts and the file's content is not
    /// looked at.
    /// </summary>
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".heic", ".heif", ".png", ".tif", ".tiff", ".webp", ".dng", ".cr2", ".nef", ".arw",
    };

    /// <summary>What a photo records; every member is null when the photo does not record it.</summary>
    /// <param name="Taken">The capture time as the camera's clock read it.</param>
    /// <param name="TakenText">That time as written, <c>yyyy-MM-dd HH:mm:ss</c> with its offset when recorded.</param>
    /// <param name="Offset">The recorded offset of the camera's clock from UTC (<c>+09:00</c>).</param>
    public sealed record Facts(
        DateTime? Taken,
        string? TakenText,
        string? Offset,
        double? Latitude,
        double? Longitude,
        string? LocationText,
        string? Camera);

    public static bool IsPhoto(string path) => PhotoExtensions.Contains(Path.GetExtension(path));

    /// <summary>Reads the photo's facts.</summary>
    /// <exception cref="ImageProcessingException">The file is not an image MetadataExtractor can read.</exception>
    public static Facts Read(string path)
    {
        var directories = ImageMetadataReader.ReadMetadata(path);
        var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();

        DateTime? taken = null;
        // The original capture time wins. The IFD0 DateTime, the file's last change, is only a
        // fallback.
        if (subIfd?.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original) == true)
            taken = original;
        else if (ifd0?.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var modified) == true)
            taken = modified;
        // The offset is kept as text and never applied to Taken, which stays the camera clock's
        // time.
        var offset = subIfd?.GetDescription(ExifDirectoryBase.TagTimeZoneOriginal)?.Trim();
        var takenText = taken is { } t
            ? t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(offset) ? "" : " " + offset)
            : null;

        double? latitude = null, longitude = null;
        string? locationText = null;
        var gps = directories.OfType<GpsDirectory>().FirstOrDefault();
        // A 0,0 location counts as none, so a photo really taken there reports no location.
        if (gps?.GetGeoLocation() is { IsZero: false } location)
        {
            latitude = location.Latitude;
            longitude = location.Longitude;
            // At most six decimals, trailing zeros dropped: 35.5 and 139.123457.
            locationText = string.Create(CultureInfo.InvariantCulture, $"{location.Latitude:0.######}, {location.Longitude:0.######}");
        }

        var make = ifd0?.GetDescription(ExifDirectoryBase.TagMake)?.Trim();
        var model = ifd0?.GetDescription(ExifDirectoryBase.TagModel)?.Trim();
        // The make is prefixed only when the model does not already begin with it: make "X" with
        // model "100" gives "X 100", and with model "X 100" it also gives "X 100".
        var camera = string.IsNullOrEmpty(model)
            ? (string.IsNullOrEmpty(make) ? null : make)
            : (string.IsNullOrEmpty(make) || model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : make + " " + model);

        // An empty offset becomes null like every other unrecorded member.
        return new Facts(taken, takenText, string.IsNullOrEmpty(offset) ? null : offset, latitude, longitude, locationText, camera);
    }
}
