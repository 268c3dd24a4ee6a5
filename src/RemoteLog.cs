/*
 * Shape of each entry UploadLogs sends, serialized with camelCase names.
 */
namespace Oblerio;
public sealed record RemoteLog(
    string Id,
    double At,
    int Words,
    double Seconds,
    string Tone,
    string Source);
