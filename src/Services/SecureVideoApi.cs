namespace GarriNex.SecurePlayer.Services;

internal static class SecureVideoApi
{
    /// <summary>The Version of the build file, as the start line and the support report show it.</summary>
    internal static string AppVersion { get; } = typeof(SecureVideoApi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
