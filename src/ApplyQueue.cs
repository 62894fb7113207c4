/*
 * Runs preset apply work in small slices spread across frames. An ApplyJob either sweeps one
 * factory pool one slot per Step or visits a single slot once. The preset kind picks the pool:
 * dispensers, battle bases or stations. Each matching entry goes to StationService together with
 * the job's shared ApplyResult. ApplyQueue keeps jobs in order, and Tick advances the head job
 * until it reports completion, within a step and time budget. Queued jobs are tied to one GameData
 * and are dropped when a different game is passed in.
 */
using System;

namespace QuavaVex.LogisticsArchitect
{
    internal sealed class ApplyJob
    {
        public readonly PlanetFactory Factory;
        public readonly PresetSnapshot Preset;
        public readonly ICarrierStock Inventory;
        /// <summary>
        /// A positive value targets that one slot; zero means sweep the pool starting from Cursor.
        /// </summary>
        private readonly int singleId;
        private readonly object expected;
        /// <summary>
        /// Entity id taken at construction; zero when expected is null or not one of the three
        /// component types.
        /// </summary>
        private readonly int expectedEntity;
        public readonly ApplyResult Result = new ApplyResult();
        /// <summary>
        /// Next slot of a sweep, starting at 1, so slot 0 is never visited; in single mode it only
        /// counts calls.
        /// </summary>
        public int Cursor = 1;

        public ApplyJob(
            PlanetFactory factory,
            PresetSnapshot preset,
            ICarrierStock inventory,
            int id = 0,
            object expected = null)
        {
            Factory = factory;
            Preset = preset;
            Inventory = inventory;
            singleId = id;
            this.expected = expected;
            expectedEntity = expected is StationComponent station
                ? station.entityId
                : expected is DispenserComponent dispenser
                    ? dispenser.entityId
                    : expected is BattleBaseComponent battleBase ? battleBase.entityId : 0;
        }

        /// <summary>
        /// Returns true when the job is finished. For a sweep with stationCursor 5, ids 1 to 4 are
        /// processed one per call, and the call with id 5 returns true.
        /// </summary>
        public bool Step()
        {
            if (Factory == null) return true;
            int id = singleId > 0 ? singleId : Cursor++;
            // The first single call sees Cursor 1 and proceeds; any later call sees 2 or more and
            // ends at once, so the slot is applied at most once.
            if (singleId > 0 && Cursor++ > 1) return true;

            if (Preset.Kind == Facility.Distributors)
            {
                var transport = Factory.transport;
                // The bound is the smaller of the live cursor and the array length, so a cursor
                // beyond the buffer cannot index out of range.
                if (transport == null || transport.dispenserPool == null
                    || id >= Math.Min(transport.dispenserCursor, transport.dispenserPool.Length))
                {
                    return true;
                }

                var dispenser = transport.dispenserPool[id];
                // With an expected object, the slot must still hold that same instance with the
                // entity id recorded at construction; otherwise the slot is skipped silently.
                if (dispenser != null && dispenser.id == id
                    && (expected == null
                        || (ReferenceEquals(expected, dispenser) && dispenser.entityId == expectedEntity)))
                {
                    StationService.Dispenser(Factory, dispenser, Preset, Inventory, Result);
                }
            }
            else if (Preset.Kind == Facility.BattleBases)
            {
                var defense = Factory.defenseSystem;
                var battleBases = defense != null ? defense.battleBases : null;
                if (battleBases == null || battleBases.buffer == null
                    || id >= Math.Min(battleBases.cursor, battleBases.buffer.Length))
                {
                    return true;
                }

                var station = battleBases.buffer[id];
                if (station != null && station.id == id
                    && (expected == null || (ReferenceEquals(expected, station) && station.entityId == expectedEntity)))
                {
                    StationService.BattleBase(Factory, station, Preset, Result);
                }
            }
            else
            {
                var transport = Factory.transport;
                if (transport == null || transport.stationPool == null
                    || id >= Math.Min(transport.stationCursor, transport.stationPool.Length))
                {
                    return true;
                }

                var station = transport.stationPool[id];
                if (station != null && station.id == id
                    && StationService.Matches(station, Preset.Kind)
                    && (expected == null || (ReferenceEquals(expected, station) && station.entityId == expectedEntity)))
                {
                    StationService.Station(Factory, station, Preset, Inventory, Result);
                }
            }

            // A single job ends after its one visit; a sweep moves on to the next slot.
            return singleId > 0;
        }
    }

    // Bounded frame slices prevent configuring a large planet in one stutter.
    internal sealed class ApplyQueue
    {
        private readonly System.Collections.Generic.Queue<ApplyJob> jobs =
            new System.Collections.Generic.Queue<ApplyJob>();
        private GameData data;
        public string Status = "Ready. Apply buttons affect matching facilities on the current planet.";
        public int Pending => jobs.Count;
        public int Revision { get; private set; }

        public void Enqueue(GameData game, ApplyJob job)
        {
            // Jobs from an earlier GameData refer to its factories, so they are discarded when a
            // different game is passed.
            if (!ReferenceEquals(data, game))
            {
                jobs.Clear();
                data = game;
            }

            jobs.Enqueue(job);
            Status = "Applying settings…";
        }

        public void Clear()
        {
            jobs.Clear();
            Status = "No pending changes.";
        }

        public void Tick(GameData game)
        {
            // On a game change this Tick only resets the queue and status; processing begins on
            // the next Tick.
            if (!ReferenceEquals(data, game))
            {
                Clear();
                data = game;
                return;
            }

            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            int stepsThisFrame = 0;
            long budgetTicks = System.Diagnostics.Stopwatch.Frequency / 2000; // 0.5 ms
            // The counter runs 1 to 64 inside the loop, so the clock is read at steps 8, 16, and
            // so on up to 64.
            while (jobs.Count > 0 && stepsThisFrame++ < 64)
            {
                // Poll the clock only occasionally so the budget check does
                // not add a per-step overhead.
                if ((stepsThisFrame & 7) == 0
                    && System.Diagnostics.Stopwatch.GetTimestamp() - start > budgetTicks)
                {
                    return;
                }

                // Only the head job advances; a sweep holds the queue until it completes, and the
                // next job starts in the same frame if budget remains.
                var job = jobs.Peek();
                try
                {
                    int before = job.Result.Changed;
                    bool complete = job.Step();
                    // Revision rises once per step that changed at least one facility, not once
                    // per change.
                    if (job.Result.Changed != before) Revision++;
                    if (complete)
                    {
                        jobs.Dequeue();
                        Status = job.Result.Summary();
                    }
                }
                catch (Exception exception)
                {
                    // A job that throws is removed so it does not fail again every frame, and the
                    // remaining jobs continue.
                    jobs.Dequeue();
                    Status = "Apply stopped for one job: " + exception.Message;
                }
            }
        }
    }
}
