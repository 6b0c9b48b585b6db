/*
 * Immutable data record for an upcoming course; several of its details are optional.
 */
namespace GarriNex.SecurePlayer.Services;

public sealed record UpcomingCourse(string Id, int ShortId, string Title, string? City,
    DateTimeOffset? StartDate, string? Category, decimal? Price, int? DisplayedSpots,
    int RegisteredCount, UpcomingTrainer? Trainer);
