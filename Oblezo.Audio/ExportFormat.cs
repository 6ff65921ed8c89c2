namespace Oblezo.Audio;

/// <summary>
/// Formats the studio writes; Aac is stored in an .m4a container.
/// </summary>
public enum ExportFormat
{
    Mp3,
    Wav,
    Ogg,
    Flac,
    Aac,
    Wma
}
