namespace SelreTra.Services;

public sealed record UpdateInfo(Version Version, string DownloadUrl, string Notes, DateOnly? Released);
