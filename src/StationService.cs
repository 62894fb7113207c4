/*
 * Applies preset values to logistics stations, dispensers and battle bases of a planet factory,
 * and tops up their carriers from an inventory. Each public apply method first checks that the
 * component is the live entry at its id in the factory's pool, counting a skip if not. It then
 * writes only the settings the preset has keys for, and counts one change. Carrier top-ups go
 * through Fill, which measures the shortfall against a capacity built from Desc and Capacity,
 * draws from ICarrierStock and records added and limited counts on the result.
 */
namespace QuavaVex.LogisticsArchitect
{
    internal enum Facility { PLS, ILS, Distributors, AdvancedMiners, BattleBases }

    /// <summary>
    /// Returns how many of the requested items were handed over; Fill throws if that is negative or
    /// more than was requested.
    /// </summary>
    internal interface ICarrierStock { int Take(int item, int requested); }

    internal static class StationService
    {
        /// <summary>
        /// Every pool lookup in this class goes through this bounds check, so a null array or an
        /// out-of-range index yields false instead of an exception.
        /// </summary>
        internal static bool Has<T>(T[] array, int index) { return array != null && index >= 0 && index < array.Length; }

        /// <summary>
        /// Converts megawatts to energy per tick at 60 ticks per second, rounding halves away from
        /// zero; for example 1 MW gives 1000000 / 60 = 16666.67, stored as 16667. Values rejected
        /// by Setting.Finite, negative values and values above 1e9 throw, and that exception leaves
        /// the calling apply method before Changed is counted.
        /// </summary>
        public static long PowerPerTick(double megawatts)
        {
            if (!Setting.Finite(megawatts) || megawatts < 0 || megawatts > 1e9) throw new System.ArgumentOutOfRangeException("megawatts");
            return (long)System.Math.Round(megawatts * 1000000.0 / 60.0, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes only when pc is positive, inside the consumer pool and matches that slot's id;
        /// callers ignore the false result.
        /// </summary>
        static bool Power(PlanetFactory factory, int pc, double value)
        {
            if (factory.powerSystem == null || !Has(factory.powerSystem.consumerPool, pc) || pc <= 0 || factory.powerSystem.consumerPool[pc].id != pc) return false;
            factory.powerSystem.consumerPool[pc].workEnergyPerTick = PowerPerTick(value);
            return true;
        }
        /// <summary>
        /// Prefers the prefab description of the entity's item, then falls back to the model-index
        /// table; returns null when the entity slot is empty or reused.
        /// </summary>
        static PrefabDesc Desc(PlanetFactory factory, int entity)
        {
            if (!Has(factory.entityPool, entity) || entity <= 0 || factory.entityPool[entity].id != entity) return null;
            int item = factory.entityPool[entity].protoId;
            ItemProto p = item > 0 ? LDB.items.Select(item) : null;
            if (p != null && p.prefabDesc != null) return p.prefabDesc;
            int model = factory.entityPool[entity].modelIndex;
            return Has(PlanetFactory.PrefabDescByModelIndex, model) ? PlanetFactory.PrefabDescByModelIndex[model] : null;
        }
        /// <summary>
        /// Takes the smallest of the prefab limit, both array lengths and the ceiling, or 0 if any
        /// of the first three is not positive; for example 100, 50, 60 and a ceiling of 64 give 50.
        /// </summary>
        static int Capacity(int model, int data, int orders, int ceiling)
        {
            if (model <= 0 || data <= 0 || orders <= 0) return 0;
            return System.Math.Min(ceiling, System.Math.Min(model, System.Math.Min(data, orders)));
        }
        public static int DroneCapacity(PlanetFactory factory, StationComponent station)
        {
            PrefabDesc d = Desc(factory, station.entityId);
            return d == null ? 0 : Capacity(d.stationMaxDroneCount, station.workDroneDatas == null ? 0 : station.workDroneDatas.Length, station.workDroneOrders == null ? 0 : station.workDroneOrders.Length, int.MaxValue);
        }
        public static int ShipCapacity(PlanetFactory factory, StationComponent station)
        {
            PrefabDesc d = Desc(factory, station.entityId);
            return d == null ? 0 : Capacity(d.stationMaxShipCount, station.workShipDatas == null ? 0 : station.workShipDatas.Length, station.workShipOrders == null ? 0 : station.workShipOrders.Length, 64);
        }
        /// <summary>
        /// Clamps the request to the range 0 to capacity, and counts Limited for any request above
        /// capacity even when nothing is then added. The shortfall, target minus idle minus
        /// working, is computed in long; a target of 10 with 3 idle and 4 working takes 3. The
        /// caller adds the returned count to its idle count.
        /// </summary>
        static int Fill(int requested, int idle, int working, int capacity, int item, ICarrierStock inventory, ApplyResult result)
        {
            int target = System.Math.Min(System.Math.Max(0, requested), capacity);
            if (requested > capacity) result.Limited++;
            if (idle < 0 || working < 0 || inventory == null) return 0;
            long missing = System.Math.Max(0L, target - (long)idle - working);
            if (missing == 0L) return 0;
            int added = inventory.Take(item, (int)missing);
            if (added < 0 || added > missing) throw new System.InvalidOperationException("Carrier inventory returned an invalid item count.");
            result.AddedCarriers += added;
            return added;
        }

        /// <summary>
        /// Collectors never match. Vein collectors match only AdvancedMiners, and other stations
        /// match PLS when not stellar and ILS when stellar, so Distributors and BattleBases never
        /// match a station.
        /// </summary>
        public static bool Matches(StationComponent station, Facility kind)
        {
            if (station == null || station.id <= 0 || station.isCollector) return false;
            if (station.isVeinCollector) return kind == Facility.AdvancedMiners;
            return kind == Facility.PLS ? !station.isStellar : kind == Facility.ILS && station.isStellar;
        }
        public static void Station(PlanetFactory factory, StationComponent station, PresetSnapshot preset, ICarrierStock inventory, ApplyResult result)
        {
            // The reference check rejects a station object that is no longer the one stored at its
            // id.
            if (factory == null || !Matches(station, preset.Kind) || factory.transport == null || !Has(factory.transport.stationPool, station.id) || !object.ReferenceEquals(factory.transport.stationPool[station.id], station))
            { result.Skipped++; return; }
            if (preset.Has("PowerMW")) Power(factory, station.pcId, preset.Get("PowerMW"));
            // The range is stored as the cosine of the angle in degrees; 90 gives about 0 and 180
            // gives -1.
            if (preset.Has("DroneRange")) station.tripRangeDrones = System.Math.Cos(preset.Get("DroneRange") * System.Math.PI / 180.0);
            // These casts truncate toward zero, so a load of 2.9 becomes 2.
            if (preset.Has("DroneLoad")) station.deliveryDrones = (int)preset.Get("DroneLoad");
            if (preset.Has("Piler")) station.pilerCount = (int)preset.Get("Piler");
            if (preset.Has("Drones"))
                station.idleDroneCount += Fill((int)preset.Get("Drones"), station.idleDroneCount, station.workDroneCount, DroneCapacity(factory, station), 5001, inventory, result);
            if (preset.Has("AutoReplenishDrones")) station.droneAutoReplenish = preset.Get("AutoReplenishDrones") != 0.0;
            if (station.isStellar)
            {
                if (preset.Has("VesselRange") || preset.Has("UnlimitedVesselRange"))
                    station.tripRangeShips = (preset.UnlimitedRange ? 10000.0 : preset.VesselRangeLY) * 2400000.0;
                if (preset.Has("WarpDistance")) station.warpEnableDist = preset.Get("WarpDistance") * 40000.0;
                if (preset.Has("VesselLoad")) station.deliveryShips = (int)preset.Get("VesselLoad");
                if (preset.Has("Vessels"))
                    station.idleShipCount += Fill((int)preset.Get("Vessels"), station.idleShipCount, station.workShipCount, ShipCapacity(factory, station), 5002, inventory, result);
                if (preset.Has("AutoReplenishVessels")) station.shipAutoReplenish = preset.Get("AutoReplenishVessels") != 0.0;
                if (preset.Has("IncludeCollectors")) station.includeOrbitCollector = preset.Get("IncludeCollectors") != 0.0;
                if (preset.Has("RequireWarpers")) station.warperNecessary = preset.Get("RequireWarpers") != 0.0;
                // Only a nonzero value acts, setting every storage slot's remoteLogic to None;
                // zero leaves storage untouched.
                if (preset.Has("RemoteStorage") && preset.Get("RemoteStorage") != 0.0 && station.storage != null)
                    for (int i = 0; i < station.storage.Length; i++) station.storage[i].remoteLogic = ELogisticStorage.None;
            }
            if (station.isVeinCollector && preset.Has("MiningSpeed"))
            {
                int miner = station.minerId;
                // Falls back to the entity's miner id when the station has none of its own.
                if (miner <= 0 && Has(factory.entityPool, station.entityId)) miner = factory.entityPool[station.entityId].minerId;
                if (factory.factorySystem != null && Has(factory.factorySystem.minerPool, miner) && miner > 0 && factory.factorySystem.minerPool[miner].id == miner)
                    factory.factorySystem.minerPool[miner].speed = (int)System.Math.Round(preset.Get("MiningSpeed") * 100.0);
            }
            // Counted once per station that passes the guard, whatever number of keys were
            // applied.
            result.Changed++;
        }
        public static void Dispenser(PlanetFactory factory, DispenserComponent dispenser, PresetSnapshot preset, ICarrierStock inventory, ApplyResult result)
        {
            if (factory == null || dispenser == null || dispenser.id <= 0 || factory.transport == null || !Has(factory.transport.dispenserPool, dispenser.id) || !object.ReferenceEquals(factory.transport.dispenserPool[dispenser.id], dispenser))
            { result.Skipped++; return; }
            if (preset.Has("PowerMW")) Power(factory, dispenser.pcId, preset.Get("PowerMW"));
            if (preset.Has("Bots"))
            {
                PrefabDesc d = Desc(factory, dispenser.entityId);
                // Capacity is 0 when the description or either array is missing, so Fill adds
                // nothing but still counts Limited for any positive request.
                int capacity = d == null || dispenser.workCourierDatas == null || dispenser.orders == null ? 0 : Capacity(d.dispenserMaxCourierCount, dispenser.workCourierDatas.Length, dispenser.orders.Length, int.MaxValue);
                dispenser.idleCourierCount += Fill((int)preset.Get("Bots"), dispenser.idleCourierCount, dispenser.workCourierCount, capacity, 5003, inventory, result);
            }
            if (preset.Has("AutoReplenishBots")) dispenser.courierAutoReplenish = preset.Get("AutoReplenishBots") != 0.0;
            result.Changed++;
        }
        public static void BattleBase(PlanetFactory factory, BattleBaseComponent battleBase, PresetSnapshot preset, ApplyResult result)
        {
            // Battle bases are looked up in the defense system's buffer rather than in the
            // transport pools, and only their power is set.
            if (factory == null || battleBase == null || battleBase.id <= 0 || factory.defenseSystem == null || factory.defenseSystem.battleBases == null || !Has(factory.defenseSystem.battleBases.buffer, battleBase.id) || !object.ReferenceEquals(factory.defenseSystem.battleBases.buffer[battleBase.id], battleBase))
            { result.Skipped++; return; }
            if (preset.Has("PowerMW")) Power(factory, battleBase.pcId, preset.Get("PowerMW"));
            result.Changed++;
        }
    }
}
