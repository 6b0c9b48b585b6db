/*
 * Immutable heartbeat reply holding an active flag, the server's timestamp and a token-refresh
 * flag.
 */
using System;

namespace GarriNex.SecurePlayer.Services;

public sealed record HeartbeatResult(bool Active, DateTimeOffset ServerTime, bool RefreshToken);
