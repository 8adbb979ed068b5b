/*
 * Answers feature checks from one immutable snapshot holding the allowed codes and their expiry,
 * which Replace and RevokeAll swap out whole. Allows reads the snapshot once, so a concurrent swap
 * cannot pair old codes with a new expiry.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lanlemex.Membership
{
    public sealed class MutableProductFeatureGate
    {
        private readonly Func<DateTimeOffset> _utcNow;
        private GateState _snapshot = GateState.Empty;

        public MutableProductFeatureGate(Func<DateTimeOffset>? utcNow = null)
        {
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        }

        public bool Allows(string featureCode)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);
            var snapshot = Volatile.Read(ref _snapshot);
            // Access ends exactly at ValidUntilUtc, and codes match ordinally, so case matters.
            return snapshot.ValidUntilUtc > _utcNow() && snapshot.Features.Contains(featureCode);
        }

        public void Replace(IEnumerable<string> featureCodes, DateTimeOffset validUntilUtc)
        {
            ArgumentNullException.ThrowIfNull(featureCodes);

            // The set is built completely before it is published, so a blank code throws and
            // leaves the old snapshot active.
            var features = new HashSet<string>(StringComparer.Ordinal);
            foreach (var featureCode in featureCodes)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);
                features.Add(featureCode);
            }

            Volatile.Write(ref _snapshot, new GateState(features, validUntilUtc));
        }

        public void RevokeAll()
        {
            Volatile.Write(ref _snapshot, GateState.Empty);
        }

        private sealed record GateState(IReadOnlySet<string> Features, DateTimeOffset ValidUntilUtc)
        {
            /// <summary>
            /// No DateTimeOffset is earlier than MinValue, so this snapshot denies every code.
            /// </summary>
            public static GateState Empty { get; } = new(new HashSet<string>(StringComparer.Ordinal), DateTimeOffset.MinValue);
        }
    }
}
