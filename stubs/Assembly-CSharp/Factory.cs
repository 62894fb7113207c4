/*
 * Stand-in for the game's world: planets and their factories, with entity, power, miner, station,
 * distributor and battle-base pools indexed from 1, and the item table. Build is the host's way
 * to place a facility: it adds the entity, its power consumer (and miner), then calls the game's
 * own component constructors, which plug-ins patch; they are never inlined so patches run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public bool isMenuDemo;
}

public sealed class GameData
{
    public PlanetData localPlanet;
    public Player mainPlayer;
}

public sealed class PlanetData
{
    public readonly PlanetFactory factory;

    public PlanetData(GameData data) { factory = new PlanetFactory(this, data); }
}

public struct EntityData
{
    public int id, protoId, modelIndex, minerId;
}

public sealed class PlanetFactory
{
    public static readonly PrefabDesc[] PrefabDescByModelIndex = LDB.items.ByModelIndex();

    public readonly PlanetData planet;
    public readonly GameData gameData;
    public readonly PlanetTransport transport;
    public readonly DefenseSystem defenseSystem;
    public readonly PowerSystem powerSystem = new PowerSystem();
    public readonly FactorySystem factorySystem = new FactorySystem();
    /// <summary>
    /// The pools here have a fixed 64 slots and never grow, unlike the game's, which enlarge their
    /// arrays as more facilities are added.
    /// </summary>
    public readonly EntityData[] entityPool = new EntityData[64];
    private int entityCursor = 1;

    public PlanetFactory(PlanetData planet, GameData gameData)
    {
        this.planet = planet;
        this.gameData = gameData;
        transport = new PlanetTransport(this);
        defenseSystem = new DefenseSystem(this);
    }

    // Host: the game builds the item's facility here; returns its entity id.
    public int Build(int protoId)
    {
        PrefabDesc desc = LDB.items.Select(protoId).prefabDesc;
        int entity = entityCursor++;
        int pc = powerSystem.consumerCursor++;
        entityPool[entity] = new EntityData { id = entity, protoId = protoId, modelIndex = desc.modelIndex };
        powerSystem.consumerPool[pc] = new PowerConsumerComponent { id = pc, workEnergyPerTick = desc.workEnergyPerTick };
        if (desc.isVeinCollector)
        {
            int miner = factorySystem.minerCursor++;
            factorySystem.minerPool[miner] = new MinerComponent { id = miner, speed = 10000 };
            entityPool[entity].minerId = miner;
        }
        if (desc.isStation) transport.NewStationComponent(entity, pc, desc);
        else if (desc.isDispenser) transport.NewDispenserComponent(entity, pc, desc);
        else defenseSystem.NewBattleBaseComponent(entity, pc);
        return entity;
    }
}

public struct PowerConsumerComponent
{
    public int id;
    public long workEnergyPerTick;
}

public sealed class PowerSystem
{
    public readonly PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[64];
    internal int consumerCursor = 1;
}

public struct MinerComponent
{
    public int id, speed;
}

public sealed class FactorySystem
{
    public readonly MinerComponent[] minerPool = new MinerComponent[64];
    internal int minerCursor = 1;
}

public enum ELogisticStorage { None, Supply, Demand }

public struct StationStore
{
    public ELogisticStorage remoteLogic;
}

// Carrier data and order arrays are only sized here: their length is what the plug-in reads.
public sealed class StationComponent
{
    public int id, entityId, pcId, minerId;
    public bool isCollector, isVeinCollector, isStellar;
    public double tripRangeDrones, tripRangeShips, warpEnableDist;
    public int deliveryDrones, deliveryShips, pilerCount;
    public int idleDroneCount, workDroneCount, idleShipCount, workShipCount;
    public int[] workDroneDatas, workDroneOrders, workShipDatas, workShipOrders;
    public bool droneAutoReplenish, shipAutoReplenish, includeOrbitCollector, warperNecessary;
    public StationStore[] storage;
}

public sealed class DispenserComponent
{
    public int id, entityId, pcId;
    public int idleCourierCount, workCourierCount;
    public int[] workCourierDatas, orders;
    public bool courierAutoReplenish;
}

public sealed class BattleBaseComponent
{
    public int id, entityId, pcId;
}

public sealed class PlanetTransport
{
    public readonly PlanetFactory factory;
    public readonly StationComponent[] stationPool = new StationComponent[64];
    public int stationCursor = 1;
    public readonly DispenserComponent[] dispenserPool = new DispenserComponent[64];
    public int dispenserCursor = 1;

    public PlanetTransport(PlanetFactory factory) { this.factory = factory; }

    // New stations start from the game's plain values: short ranges, small loads, no piler.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StationComponent NewStationComponent(int entityId, int pcId, PrefabDesc desc)
    {
        var station = new StationComponent
        {
            id = stationCursor++, entityId = entityId, pcId = pcId, minerId = factory.entityPool[entityId].minerId,
            isCollector = desc.isCollectStation, isVeinCollector = desc.isVeinCollector, isStellar = desc.isStellarStation,
            tripRangeDrones = Math.Cos(20 * Math.PI / 180), tripRangeShips = 5 * 2400000.0, warpEnableDist = 12 * 40000.0,
            deliveryDrones = 10, deliveryShips = 10,
            workDroneDatas = new int[desc.stationMaxDroneCount], workDroneOrders = new int[desc.stationMaxDroneCount],
            workShipDatas = new int[desc.stationMaxShipCount], workShipOrders = new int[desc.stationMaxShipCount],
            storage = Enumerable.Repeat(new StationStore { remoteLogic = ELogisticStorage.Supply }, 5).ToArray()
        };
        stationPool[station.id] = station;
        return station;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewDispenserComponent(int entityId, int pcId, PrefabDesc desc)
    {
        int id = dispenserCursor++;
        dispenserPool[id] = new DispenserComponent
        {
            id = id, entityId = entityId, pcId = pcId,
            workCourierDatas = new int[desc.dispenserMaxCourierCount], orders = new int[desc.dispenserMaxCourierCount]
        };
        return id;
    }
}

public sealed class DataPool<T>
{
    public readonly T[] buffer = new T[64];
    public int cursor = 1;
}

public sealed class DefenseSystem
{
    public readonly PlanetFactory factory;
    public readonly DataPool<BattleBaseComponent> battleBases = new DataPool<BattleBaseComponent>();

    public DefenseSystem(PlanetFactory factory) { this.factory = factory; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewBattleBaseComponent(int entityId, int pcId)
    {
        int id = battleBases.cursor++;
        battleBases.buffer[id] = new BattleBaseComponent { id = id, entityId = entityId, pcId = pcId };
        return id;
    }
}

public sealed class PrefabDesc
{
    public int modelIndex;
    public bool isStation, isStellarStation, isCollectStation, isVeinCollector, isDispenser;
    public int stationMaxDroneCount, stationMaxShipCount, dispenserMaxCourierCount;
    public long workEnergyPerTick;
}

public sealed class ItemProto
{
    public PrefabDesc prefabDesc;
    /// <summary>
    /// Every item here gets a blank 80 by 80 texture as its icon, unlike the game, which gives each
    /// item its own picture.
    /// </summary>
    public Sprite iconSprite = Sprite.Create(new Texture2D(80, 80), new Rect(0, 0, 80, 80), new Vector2(.5f, .5f), 100f);
}

// Facilities: 2103 PLS, 2104 ILS, 2105 orbital collector, 2316 advanced miner, 2107 distributor,
// 3009 battle base. Carriers: 5001 drone, 5002 vessel, 5003 bot.
public sealed class ItemProtoSet
{
    private readonly Dictionary<int, ItemProto> items = new Dictionary<int, ItemProto>
    {
        [2103] = Item(new PrefabDesc { modelIndex = 49, isStation = true, stationMaxDroneCount = 50, workEnergyPerTick = 1000000 }),
        [2104] = Item(new PrefabDesc { modelIndex = 50, isStation = true, isStellarStation = true, stationMaxDroneCount = 100, stationMaxShipCount = 10, workEnergyPerTick = 5000000 }),
        [2105] = Item(new PrefabDesc { modelIndex = 117, isStation = true, isStellarStation = true, isCollectStation = true }),
        [2316] = Item(new PrefabDesc { modelIndex = 256, isStation = true, isVeinCollector = true, workEnergyPerTick = 50000 }),
        [2107] = Item(new PrefabDesc { modelIndex = 371, isDispenser = true, dispenserMaxCourierCount = 10, workEnergyPerTick = 5000 }),
        [3009] = Item(new PrefabDesc { modelIndex = 426, workEnergyPerTick = 100000 }),
        [5001] = Item(null), [5002] = Item(null), [5003] = Item(null)
    };

    private static ItemProto Item(PrefabDesc desc) { return new ItemProto { prefabDesc = desc }; }

    public ItemProto Select(int id) { return items.TryGetValue(id, out ItemProto item) ? item : null; }

    internal PrefabDesc[] ByModelIndex()
    {
        var table = new PrefabDesc[512];
        foreach (ItemProto item in items.Values.Where(i => i.prefabDesc != null)) table[item.prefabDesc.modelIndex] = item.prefabDesc;
        return table;
    }
}

public static class LDB
{
    public static readonly ItemProtoSet items = new ItemProtoSet();
}
