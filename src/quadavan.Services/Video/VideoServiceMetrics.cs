/*
 * Collects counters and timings for the video service and logs a rolling summary. Event, drop and
 * reconnect counts, plus event-age totals, accumulate through Interlocked calls. A one-shot timer
 * runs once a minute, swaps each counter back to zero and logs that window's totals with an
 * average age. Timed operations use Start/Record pairs: Start hands out a running Stopwatch and
 * Record logs its elapsed time at debug level. When constructed disabled, no timer exists, Start
 * methods return null and every Record method returns at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace quadavan.Services.Video
{
    /// <summary>
    /// Lightweight operational metrics for VideoService.
    /// Emits a one-line summary every 60 s and a debug line for each timed operation.
    /// All counters are Interlocked - safe to call from any thread.
    /// </summary>
    public class VideoServiceMetrics
    {
        private readonly ILogger _logger;
        private readonly bool _enabled;

        private long _eventsReceived;
        private long _eventsDropped;
        private long _reconnectAttempts;
        /// <summary>
        /// Sum of event ages in milliseconds for the current window. At summary time it is divided
        /// by the event count to get the average.
        /// </summary>
        private long _totalEventAgeMs;
        /// <summary>
        /// Largest age seen in the window. Written only through UpdateMax.
        /// </summary>
        private long _maxEventAgeMs;

        private readonly Timer _summaryTimer;
        private const int SummaryIntervalMs = 60_000;

        public VideoServiceMetrics(ILogger logger, bool enabled)
        {
            _logger = logger;
            _enabled = enabled;

            // With metrics disabled no timer is made, so the null-conditional calls in the
            // callback and Dispose skip it.
            if (_enabled)
                _summaryTimer = new Timer(OnSummaryTimer, null, SummaryIntervalMs, Timeout.Infinite);
        }

        // ── Events ──

        public Stopwatch StartDbLoad() => _enabled ? Stopwatch.StartNew() : null!;

        public void RecordDbLoad(Stopwatch sw)
        {
            // Accepts the null Stopwatch handed out by the disabled Start methods.
            if (!_enabled || sw == null) return;
            _logger.LogDebug("VideoService metrics: DB load {Ms}ms", sw.ElapsedMilliseconds);
        }

        public Stopwatch StartConnect() => _enabled ? Stopwatch.StartNew() : null!;

        public void RecordConnect(Stopwatch sw, string providerName)
        {
            if (!_enabled || sw == null) return;
            _logger.LogDebug("VideoService metrics: connect {Provider} {Ms}ms", providerName, sw.ElapsedMilliseconds);
        }

        public void RecordEventReceivedNoTimer(DateTime eventTimestamp)
        {
            if (!_enabled) return;
            Interlocked.Increment(ref _eventsReceived);
            // Age is measured against UtcNow, so the timestamp is read as UTC. A timestamp 50 ms
            // old gives 50, and a future one gives a negative age.
            var ageMs = (long)(DateTime.UtcNow - eventTimestamp).TotalMilliseconds;
            UpdateMax(ref _maxEventAgeMs, ageMs);
            Interlocked.Add(ref _totalEventAgeMs, ageMs);
        }

        public void RecordEventDropped()
        {
            if (!_enabled) return;
            Interlocked.Increment(ref _eventsDropped);
        }

        public void RecordReconnectAttempt()
        {
            if (!_enabled) return;
            Interlocked.Increment(ref _reconnectAttempts);
        }

        public Stopwatch StartStreamUrlRequest() => _enabled ? Stopwatch.StartNew() : null!;

        public void RecordStreamUrlRequest(Stopwatch sw, string cameraId)
        {
            if (!_enabled || sw == null) return;
            _logger.LogDebug("VideoService metrics: stream URL {CameraId} {Ms}ms", cameraId, sw.ElapsedMilliseconds);
        }

        // ── Summary ──

        private void OnSummaryTimer(object state)
        {
            try
            {
                // Each counter is swapped to zero separately, so an event recorded between two
                // exchanges can put its count in one window and its age in the next.
                var received = Interlocked.Exchange(ref _eventsReceived, 0);
                var dropped = Interlocked.Exchange(ref _eventsDropped, 0);
                var reconnects = Interlocked.Exchange(ref _reconnectAttempts, 0);
                var totalAge = Interlocked.Exchange(ref _totalEventAgeMs, 0);
                var maxAge = Interlocked.Exchange(ref _maxEventAgeMs, 0);

                // Integer division: 3 events with 250 ms total age log 83. With no events it logs
                // 0 instead of dividing by zero.
                var avgAge = received > 0 ? totalAge / received : 0L;

                _logger.LogInformation(
                    "VideoService metrics [60s]: events={Events} dropped={Dropped} reconnects={Reconnects} " +
                    " avg event-age={AvgAge}ms  max={MaxAge}ms",
                    received, dropped, reconnects, avgAge, maxAge);
            }
            finally
            {
                // Re-armed in finally, so a logging failure does not stop later summaries.
                _summaryTimer?.Change(SummaryIntervalMs, Timeout.Infinite);
            }
        }

        // ── Helpers ──

        private static void UpdateMax(ref long field, long value)
        {
            // Compare-and-swap loop that only ever raises the stored value. With current 40 and
            // value 70 it stores 70, retrying if another thread changed it in between. With value
            // 30 it exits without writing.
            long current;
            do { current = Interlocked.Read(ref field); }
            while (value > current && Interlocked.CompareExchange(ref field, value, current) != current);
        }

        /// <summary>
        /// Stops the summary timer. With metrics disabled there is no timer and this does nothing.
        /// </summary>
        public void Dispose() => _summaryTimer?.Dispose();
    }
}
