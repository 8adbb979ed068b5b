/*
 * Immutable record of one timeline span; either bound may be null, and IsPerpetual defaults to
 * false.
 */
using System;

namespace AccountPlatform.Client.Http;

public sealed record RefundTimelineView(
    string SourceKind,
    string SourceId,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc,
    bool IsPerpetual = false);
