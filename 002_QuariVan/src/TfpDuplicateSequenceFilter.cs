using System;
using System.Collections.Concurrent;
using System.Threading;

namespace QuariVan
{
    /// <summary>
    /// Drops retransmitted TFP messages before they reach the database: a device
    /// that misses our ack sends the same message again, so the same sequence
    /// shows up twice in a row.
    ///
    /// Keeps its own record per device imei. The match is the imei plus the
    /// sequence and the exact frame bytes, so a reused sequence number that
    /// carries different bytes is kept as a new report.
    /// </summary>
    internal sealed class TfpDuplicateSequenceFilter
    {
        const int SweepEveryCalls = 10000;

        private readonly TimeSpan _window;
        private readonly ConcurrentDictionary<string, Entry> _lastByImei = new ConcurrentDictionary<string, Entry>();
        private int _callsSinceSweep;

        public TfpDuplicateSequenceFilter(TimeSpan window)
        {
            // A zero or negative window falls back to five minutes.
            _window = window > TimeSpan.Zero ? window : TimeSpan.FromMinutes(5);
        }

        /// <summary>
        /// True when this exact frame (same imei, sequence and bytes) was already
        /// seen within the window.
        ///
        /// <paramref name="sequenceRepeatedWithDifferentPayload"/> is set when the
        /// sequence number matched within the window but the bytes did not.
        /// </summary>
        public bool IsDuplicate(string imei, ushort sequence, byte[] payload, out bool sequenceRepeatedWithDifferentPayload)
        {
            sequenceRepeatedWithDifferentPayload = false;

            // Without an imei nothing is recorded, and nothing is ever dropped.
            if (String.IsNullOrEmpty(imei))
                return false;

            maybeSweep();

            int payloadHash = hashOf(payload);
            DateTime now = DateTime.UtcNow;
            bool duplicate = false;
            bool differentPayload = false;

            // Updates for the same imei are serialized by locking its entry.
            _lastByImei.AddOrUpdate(imei,
                delegate(string key)
                {
                    // The first frame from an imei is never a duplicate.
                    return new Entry { Sequence = sequence, PayloadHash = payloadHash, SeenUtc = now };
                },
                delegate(string key, Entry existing)
                {
                    lock (existing)
                    {
                        // Only the last frame per imei is kept, so A, B, A within the window keeps
                        // both A frames. A gap of exactly the window length still counts as
                        // inside.
                        if (now - existing.SeenUtc <= _window && existing.Sequence == sequence)
                        {
                            if (existing.PayloadHash == payloadHash)
                            {
                                duplicate = true;
                                // Refreshing the time means a device that keeps resending within
                                // the window keeps being dropped.
                                existing.SeenUtc = now;
                                return existing;
                            }
                            differentPayload = true;
                        }

                        // Different bytes or an expired match replace the record, and the frame is
                        // kept.
                        existing.Sequence = sequence;
                        existing.PayloadHash = payloadHash;
                        existing.SeenUtc = now;
                        return existing;
                    }
                });

            sequenceRepeatedWithDifferentPayload = differentPayload;
            return duplicate;
        }

        public void Forget(string imei)
        {
            // After Forget, the next frame from this imei is always kept.
            if (String.IsNullOrEmpty(imei))
                return;

            Entry removed;
            _lastByImei.TryRemove(imei, out removed);
        }

        private static int hashOf(byte[] payload)
        {
            if (payload == null)
                return 0;

            // unchecked lets the constant cast and the multiply wrap instead of failing; this is
            // 32-bit FNV-1a. Equal hashes count as equal payloads.
            unchecked
            {
                int hash = (int)2166136261;
                for (int i = 0; i < payload.Length; i++)
                    hash = (hash ^ payload[i]) * 16777619;
                return hash;
            }
        }

        // Stale entries are swept once every SweepEveryCalls calls.
        private void maybeSweep()
        {
            if (Interlocked.Increment(ref _callsSinceSweep) < SweepEveryCalls)
                return;

            Interlocked.Exchange(ref _callsSinceSweep, 0);
            // The cutoff is twice the window, so no entry that could still match is removed. With
            // five minutes, entries unseen for ten minutes go.
            DateTime cutoff = DateTime.UtcNow - (_window + _window);
            foreach (var pair in _lastByImei)
            {
                if (pair.Value.SeenUtc < cutoff)
                {
                    Entry removed;
                    _lastByImei.TryRemove(pair.Key, out removed);
                }
            }
        }

        /// <summary>
        /// A class rather than a struct, so it can be locked and updated in place inside the
        /// dictionary.
        /// </summary>
        private sealed class Entry
        {
            public ushort Sequence;
            public int PayloadHash;
            public DateTime SeenUtc;
        }
    }
}
