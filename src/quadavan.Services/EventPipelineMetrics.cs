/*
 * Collects per-stage latency totals and maxima from many event workers and, on a timer, turns them
 * into one log summary per interval. RecordEvent only adds to counters and raises maxima with
 * lock-free atomic operations. Flush swaps those to zero, builds a WindowSnapshot of per-event
 * averages and rate, and stores it in a ring sized to the averaging window. It then logs
 * count-weighted averages across the ring with deltas against the previous flush. Ring,
 * previous-average and carried-max state are used only inside Flush, and an idle window clears all
 * of it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace quadavan.Services
{
    /// <summary>
    /// Shared, thread-safe per-stage pipeline metrics aggregated across all EventWorkers.
    /// Records are atomic; a background timer atomically swaps counters and logs a summary
    /// at the configured interval.
    /// </summary>
    public class EventPipelineMetrics
    {
        /// <summary>
        /// Averages are milliseconds per event and Rate is events per second. Count is the weight
        /// each snapshot gets when the ring is averaged.
        /// </summary>
        private struct WindowSnapshot
        {
            public long Count;
            public double TotalAvg;
            public double CacheAvg;
            public double AlarmAvg;
            public double HistAvg;
            public double StatusAvg;
            public double AutoAvg;
            public double Rate;
        }

        private readonly ILogger _logger;
        private readonly int _intervalSeconds;
        private readonly Timer _timer;
        /// <summary>
        /// Set at construction and moved forward by each Flush, so each rate covers the time since
        /// the previous flush.
        /// </summary>
        private DateTime _windowStart = DateTime.UtcNow;

        // Raw counters — Interlocked.Add for throughput, Interlocked.CompareExchange for max
        private long _eventCount;
        /// <summary>
        /// Stage durations are summed as TimeSpan ticks of 100 ns each and divided by the event
        /// count at flush.
        /// </summary>
        private long _cacheLookupsTicks;
        private long _alarmServiceTicks;
        private long _historyLogTicks;
        private long _statusUpdateTicks;
        private long _autoActionTicks;
        private long _totalEventTicks;

        // Per-stage max latency — CAS max-swap per event, reset each flush
        private long _cacheLookupsMax;
        private long _alarmServiceMax;
        private long _historyLogMax;
        private long _statusUpdateMax;
        private long _autoActionMax;
        private long _totalEventMax;

        // Ring buffer for averaged delta comparison
        private readonly WindowSnapshot[] _ring;
        private int _ringHead;          // next write slot
        private int _ringFilled;        // number of valid entries
        /// <summary>
        /// Holds the ring-averaged values from the last logged flush, not the raw snapshot, and
        /// serves only the delta strings; its Count stays zero.
        /// </summary>
        private WindowSnapshot _prev;
        private bool _hasPrev;

        // Max value from the previous flush window, carried forward when no new max is observed
        private long _prevCacheMax;
        private long _prevAlarmMax;
        private long _prevHistMax;
        private long _prevStatusMax;
        private long _prevAutoMax;
        private long _prevTotalMax;

        public EventPipelineMetrics(ILogger logger, int intervalSeconds, int avgWindowSeconds)
        {
            _logger = logger;
            _intervalSeconds = intervalSeconds;

            // How many flush windows the ring must hold to satisfy the configured window duration
            int windowEffective = Math.Max(avgWindowSeconds > 0 ? avgWindowSeconds : intervalSeconds, intervalSeconds);
            // The ring holds enough flush windows to cover the averaging window, never fewer than
            // one. Interval 10 and window 25 give 3 slots, and window 60 gives 6. A window of 0,
            // or one shorter than the interval, falls back to the interval and gives 1.
            int slots = Math.Max(1, (int)Math.Ceiling((double)windowEffective / intervalSeconds));
            _ring = new WindowSnapshot[slots];

            // The first flush runs one interval after construction, then once per interval on a
            // timer thread.
            _timer = new Timer(_ => Flush(), null,
                TimeSpan.FromSeconds(intervalSeconds),
                TimeSpan.FromSeconds(intervalSeconds));
        }

        /// <summary>
        /// Called by any EventWorker after processing each event.
        /// </summary>
        public void RecordEvent(long cacheLookupsTicks, long alarmServiceTicks, long historyLogTicks, long statusUpdateTicks, long autoActionTicks, long totalTicks)
        {
            // Each counter is updated atomically on its own, not as one unit, so a flush running
            // during this call can count the event in one window and some of its ticks in the
            // next.
            Interlocked.Increment(ref _eventCount);
            Interlocked.Add(ref _cacheLookupsTicks, cacheLookupsTicks);
            Interlocked.Add(ref _alarmServiceTicks, alarmServiceTicks);
            Interlocked.Add(ref _historyLogTicks, historyLogTicks);
            Interlocked.Add(ref _statusUpdateTicks, statusUpdateTicks);
            Interlocked.Add(ref _autoActionTicks, autoActionTicks);
            Interlocked.Add(ref _totalEventTicks, totalTicks);

            UpdateMax(ref _cacheLookupsMax, cacheLookupsTicks);
            UpdateMax(ref _alarmServiceMax, alarmServiceTicks);
            UpdateMax(ref _historyLogMax, historyLogTicks);
            UpdateMax(ref _statusUpdateMax, statusUpdateTicks);
            UpdateMax(ref _autoActionMax, autoActionTicks);
            UpdateMax(ref _totalEventMax, totalTicks);
        }

        /// <summary>
        /// Atomically publishes a new max if it exceeds the current one.
        /// </summary>
        private static void UpdateMax(ref long field, long value)
        {
            // The loop exits as soon as the stored value is at least the new one. Otherwise it
            // compare-exchanges and retries if another thread changed the field first. Field 5,
            // value 8, and a concurrent write of 7 end with the CAS failing, rereading 7 and then
            // storing 8.
            long current;
            do
            {
                current = Interlocked.Read(ref field);
            } while (value > current && Interlocked.CompareExchange(ref field, value, current) != current);
        }

        /// <summary>
        /// Atomically reads and resets a max field. If no events occurred this window
        /// (avg is 0, so no new max was ever published), reuses the previous window's
        /// max so the reported max stays coherent with the carried-forward average.
        /// </summary>
        private static long TakeMax(ref long field, long prevMax, double avg)
        {
            // The max is swapped to zero for the next window. A zero max next to a positive
            // average returns prevMax, e.g. 0 with avg 1.2 returns prevMax, while 0 with avg 0
            // returns 0.
            long value = Interlocked.Exchange(ref field, 0);
            if (value == 0L && avg > 0.0)
                return prevMax;
            return value;
        }
        private void Flush()
        {
            // Each counter is read and zeroed atomically, one after another, so RecordEvent can
            // keep adding while the window closes.
            long count = Interlocked.Exchange(ref _eventCount, 0);
            long cache = Interlocked.Exchange(ref _cacheLookupsTicks, 0);
            long alarm = Interlocked.Exchange(ref _alarmServiceTicks, 0);
            long hist = Interlocked.Exchange(ref _historyLogTicks, 0);
            long status = Interlocked.Exchange(ref _statusUpdateTicks, 0);
            long auto = Interlocked.Exchange(ref _autoActionTicks, 0);
            long total = Interlocked.Exchange(ref _totalEventTicks, 0);

            DateTime windowEnd = DateTime.UtcNow;
            double elapsed = (windowEnd - _windowStart).TotalSeconds;
            _windowStart = windowEnd;

            // An idle window logs a bare line and clears the ring, the delta reference and all
            // current and carried maxima. The next active window therefore starts fresh with no
            // deltas.
            if (count == 0L)
            {
                _logger.LogWarning("EventPipeline [{Interval}s]: no events", _intervalSeconds);
                _hasPrev = false;
                _ringFilled = 0;
                _ringHead = 0;
                Interlocked.Exchange(ref _cacheLookupsMax, 0);
                Interlocked.Exchange(ref _alarmServiceMax, 0);
                Interlocked.Exchange(ref _historyLogMax, 0);
                Interlocked.Exchange(ref _statusUpdateMax, 0);
                Interlocked.Exchange(ref _autoActionMax, 0);
                Interlocked.Exchange(ref _totalEventMax, 0);
                _prevTotalMax = _prevCacheMax = _prevAlarmMax = _prevHistMax = _prevStatusMax = _prevAutoMax = 0;
                return;
            }

            // Ticks are divided by count in integer math before conversion, e.g. 25,000 ticks over
            // 3 events gives 8333 ticks, or 0.8333 ms.
            static double AvgMs(long ticks, long count) =>
                count > 0 ? TimeSpan.FromTicks(ticks / count).TotalMilliseconds : 0;

            // Rate uses the measured elapsed time, not the configured interval, e.g. 120 events
            // over 10.0 s gives 12/s.
            var snapshot = new WindowSnapshot
            {
                Count = count,
                Rate = elapsed > 0 ? count / elapsed : 0,
                TotalAvg = AvgMs(total, count),
                CacheAvg = AvgMs(cache, count),
                AlarmAvg = AvgMs(alarm, count),
                HistAvg = AvgMs(hist, count),
                StatusAvg = AvgMs(status, count),
                AutoAvg = AvgMs(auto, count),
            };

            static string F(double ms) => $"{ms:F1}";
            static string Ms(long ticks) => $"{TimeSpan.FromTicks(ticks).TotalMilliseconds:F1}";
            static string RateDelta(double prev, double current) {
                double d = current - prev;
                // Changes smaller than 0.05 print nothing. From 3.20 to 3.24 ms prints "", and
                // from 3.20 to 3.40 prints " (+0.2ms)".
                if (Math.Abs(d) < 0.05) return "";
                return d > 0 ? $" (+{d:F1}/s)" : $" ({d:F1}/s)";
            }
            static string Delta(double prev, double current) {
                double d = current - prev;
                if (Math.Abs(d) < 0.05) return "";
                return d > 0 ? $" (+{d:F1}ms)" : $" ({d:F1}ms)";
            }

            // Max per stage — value published in this window, or carried forward from
            // the previous window if nothing was observed this window.
            long totalMax = TakeMax(ref _totalEventMax, _prevTotalMax, snapshot.TotalAvg);
            long cacheMax = TakeMax(ref _cacheLookupsMax, _prevCacheMax, snapshot.CacheAvg);
            long alarmMax = TakeMax(ref _alarmServiceMax, _prevAlarmMax, snapshot.AlarmAvg);
            long histMax = TakeMax(ref _historyLogMax, _prevHistMax, snapshot.HistAvg);
            long statusMax = TakeMax(ref _statusUpdateMax, _prevStatusMax, snapshot.StatusAvg);
            long autoMax = TakeMax(ref _autoActionMax, _prevAutoMax, snapshot.AutoAvg);

            // These become the fallback maxima that TakeMax uses in the next flush.
            _prevTotalMax = totalMax;
            _prevCacheMax = cacheMax;
            _prevAlarmMax = alarmMax;
            _prevHistMax = histMax;
            _prevStatusMax = statusMax;
            _prevAutoMax = autoMax;

            // Store snapshot in ring and compute event-count-weighted averages (all events equal weight in the window)
            _ring[_ringHead] = snapshot;
            // The head wraps, so with 3 slots it goes 0, 1, 2, 0 and overwrites the oldest
            // snapshot. _ringFilled stops at the ring length.
            _ringHead = (_ringHead + 1) % _ring.Length;
            if (_ringFilled < _ring.Length) _ringFilled++;

            long windowCount = 0;
            double wRate = 0, wTotal = 0, wCache = 0, wAlarm = 0, wHist = 0, wStatus = 0, wAuto = 0;
            // Head and filled count reset together, so slots 0 to _ringFilled-1 are exactly the
            // written ones. Each figure is weighted by event count: 100 events at 2 ms plus 300 at
            // 4 ms average (200+1200)/400 = 3.5 ms.
            for (int i = 0; i < _ringFilled; i++)
            {
                var s = _ring[i];
                windowCount += s.Count;
                wRate   += s.Rate   * s.Count;
                wTotal  += s.TotalAvg * s.Count;
                wCache  += s.CacheAvg * s.Count;
                wAlarm  += s.AlarmAvg * s.Count;
                wHist   += s.HistAvg * s.Count;
                wStatus += s.StatusAvg * s.Count;
                wAuto   += s.AutoAvg * s.Count;
            }
            double avgRate   = windowCount > 0 ? wRate   / windowCount : 0;
            double avgTotal  = windowCount > 0 ? wTotal  / windowCount : 0;
            double avgCache  = windowCount > 0 ? wCache  / windowCount : 0;
            double avgAlarm  = windowCount > 0 ? wAlarm  / windowCount : 0;
            double avgHist   = windowCount > 0 ? wHist   / windowCount : 0;
            double avgStatus = windowCount > 0 ? wStatus / windowCount : 0;
            double avgAuto   = windowCount > 0 ? wAuto   / windowCount : 0;

            // Deltas compare this flush's ring averages with the previous flush's ring averages.
            // The first flush, and the first after an idle window, show none.
            string rateDelta   = _hasPrev ? RateDelta(_prev.Rate,   avgRate)   : "";
            string totalDelta  = _hasPrev ? Delta(_prev.TotalAvg,  avgTotal)  : "";
            string cacheDelta  = _hasPrev ? Delta(_prev.CacheAvg,  avgCache)  : "";
            string alarmDelta  = _hasPrev ? Delta(_prev.AlarmAvg,  avgAlarm)  : "";
            string histDelta   = _hasPrev ? Delta(_prev.HistAvg,   avgHist)   : "";
            string statusDelta = _hasPrev ? Delta(_prev.StatusAvg, avgStatus) : "";
            string autoDelta   = _hasPrev ? Delta(_prev.AutoAvg,   avgAuto)   : "";

            // The header shows this window's raw count and rate, the stage lines show ring
            // averages, and the maxima come from this window or are carried over. The summary logs
            // at Warning level.
            _logger.LogWarning(
                "EventPipeline [{Interval}s]: events={Count} rate={Rate:F1}/s{RateDelta}\n" +
                "  total      avg={TotalAvg,8}ms{TotalDelta,-12}  max={TotalMax,8}ms\n" +
                "  cache      avg={CacheAvg,8}ms{CacheDelta,-12}  max={CacheMax,8}ms\n" +
                "  alarm      avg={AlarmAvg,8}ms{AlarmDelta,-12}  max={AlarmMax,8}ms\n" +
                "  history    avg={HistAvg,8}ms{HistDelta,-12}  max={HistMax,8}ms\n" +
                "  status     avg={StatusAvg,8}ms{StatusDelta,-12}  max={StatusMax,8}ms\n" +
                "  autoaction avg={AutoAvg,8}ms{AutoDelta,-12}  max={AutoMax,8}ms",
                _intervalSeconds, count, snapshot.Rate, rateDelta,
                F(avgTotal), totalDelta, Ms(totalMax),
                F(avgCache), cacheDelta, Ms(cacheMax),
                F(avgAlarm), alarmDelta, Ms(alarmMax),
                F(avgHist), histDelta, Ms(histMax),
                F(avgStatus), statusDelta, Ms(statusMax),
                F(avgAuto), autoDelta, Ms(autoMax));

            // Keep averaged snapshot as reference for next flush
            _prev = new WindowSnapshot
            {
                Rate = avgRate,
                TotalAvg = avgTotal,
                CacheAvg = avgCache,
                AlarmAvg = avgAlarm,
                HistAvg = avgHist,
                StatusAvg = avgStatus,
                AutoAvg = avgAuto,
            };
            // This enables deltas from the next flush on, until an idle window clears it.
            _hasPrev = true;
        }
    }
}
