using System;
using System.Collections.Concurrent;
using System.Threading;

namespace QuariVan
{
    /**
     * In-memory first-in-wins filter for TFP PTK packets.
     * Keeps one (Sequence, PayloadHash, SeenUtc) per IMEI. A frame with the same
     * sequence + same payload inside Window is reported as a duplicate.
     * A same-sequence frame with a different payload is still processed.
     */
    internal sealed class TfpDuplicateSequenceFilter
    {
        private readonly TimeSpan _window;
        private readonly ConcurrentDictionary<string, Entry> _lastByImei = new ConcurrentDictionary<string, Entry>();
        private const int SweepEveryCalls = 10000;
        private int _callsSinceSweep;

        /// <summary>
        /// A zero or negative window becomes five minutes.
        /// </summary>
        public TfpDuplicateSequenceFilter(TimeSpan window)
        {
            _window = window > TimeSpan.Zero ? window : TimeSpan.FromMinutes(5);
        }

        /**
         * Returns true when the (imei, sequence, payload) tuple matches the previous
         * entry for the same imei within the configured Window.
         *
         * sequenceRepeatedWithDifferentPayload is set to true when the same sequence
         * came in again but the payload bytes differ; the frame is still processed.
         */
        public bool IsDuplicate(string imei, ushort sequence, byte[] payload, out bool sequenceRepeatedWithDifferentPayload)
        {
            sequenceRepeatedWithDifferentPayload = false;
            // With no IMEI nothing is recorded and the frame always counts as new.
            if (string.IsNullOrEmpty(imei))
            {
                return false;
            }

            maybeSweep();

            // Only a 32-bit FNV-1a hash is stored, so two different payloads with the same hash
            // count as equal; a null payload hashes to 0.
            int hash = hashOf(payload);
            DateTime now = DateTime.UtcNow;
            bool duplicate = false;
            bool differentPayload = false;

            // The update delegate can run more than once under contention, so it only sets locals
            // and changes the entry under its own lock.
            _lastByImei.AddOrUpdate(
                imei,
                _ => new Entry { Sequence = sequence, PayloadHash = hash, SeenUtc = now },
                (_, existing) =>
                {
                    lock (existing)
                    {
                        bool insideWindow = (now - existing.SeenUtc) <= _window;
                        bool sameSequence = existing.Sequence == sequence;

                        if (insideWindow && sameSequence)
                        {
                            if (existing.PayloadHash == hash)
                            {
                                duplicate = true;
                                // Each repeat refreshes SeenUtc, so a device resending the same
                                // frame keeps it in the window.
                                existing.SeenUtc = now;
                                return existing;
                            }
                            differentPayload = true;
                        }

                        // Any other frame replaces the stored one; only the latest frame per IMEI
                        // is kept.
                        existing.Sequence = sequence;
                        existing.PayloadHash = hash;
                        existing.SeenUtc = now;
                        return existing;
                    }
                });

            sequenceRepeatedWithDifferentPayload = differentPayload;
            return duplicate;
        }

        private static int hashOf(byte[] payload)
        {
            if (payload == null) return 0;
            unchecked
            {
                int hashCode = (int)2166136261;
                for (int i = 0; i < payload.Length; i++)
                {
                    hashCode = (hashCode ^ payload[i]) * 16777619;
                }
                return hashCode;
            }
        }

        private void maybeSweep()
        {
            // Sweeps about once every 10000 calls, so cleanup costs nothing on most calls.
            if (Interlocked.Increment(ref _callsSinceSweep) < SweepEveryCalls) return;
            Interlocked.Exchange(ref _callsSinceSweep, 0);

            // Entries not seen for twice the window are removed, so an IMEI that goes quiet does
            // not stay in memory.
            var staleBefore = DateTime.UtcNow - (_window + _window);
            foreach (var kvp in _lastByImei)
            {
                if (kvp.Value.SeenUtc >= staleBefore) continue;
                Entry _;
                _lastByImei.TryRemove(kvp.Key, out _);
            }
        }

        private sealed class Entry
        {
            public ushort Sequence;
            public int PayloadHash;
            public DateTime SeenUtc;
        }
    }
}
