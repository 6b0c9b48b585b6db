/*
 * Immutable catalog records nest courses, their videos and each video's optional attachments, and
 * progress fields default to zero, false or null when omitted.
 */
using System;
using System.Collections.Generic;

namespace GarriNex.SecurePlayer.Services;

public sealed record CatalogCourse(string Id, string Title, string CoverImageUrl, string Category, List<CatalogVideo> Videos, int CompletedCount = 0, string? LastWatchedVideoId = null, DateTimeOffset? LastWatchedAt = null);
public sealed record CatalogVideo(string Id, string Title, string? Description, int? DurationSec, string ThumbnailUrl, int Order, bool Completed = false, int Seconds = 0, List<CatalogVideoAttachment>? Attachments = null);
public sealed record CatalogVideoAttachment(string Id, string Name, long? FileSize = null, string? MimeType = null);
/// <summary>
/// Every field is nullable, so a trainer may arrive without names or images.
/// </summary>
public sealed record UpcomingTrainer(string? FirstName, string? LastName, string? PhotoUrl, string? CaricatureUrl);
