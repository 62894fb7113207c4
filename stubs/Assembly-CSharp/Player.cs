/*
 * Stand-in for the game's player: the planet it stands on, its inventory and its logistics
 * delivery slots, from which items really are taken.
 */
using System;

public struct ItemGrid
{
    public int itemId, count;
}

public sealed class Player
{
    public PlanetData planetData;
    public readonly StorageComponent package = new StorageComponent { grids = new ItemGrid[20] };
    public readonly DeliveryPackage deliveryPackage = new DeliveryPackage { grids = new ItemGrid[10] };
}

public sealed class StorageComponent
{
    public ItemGrid[] grids;

    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int i = 0; i < grids.Length && taken < count; i++)
        {
            if (grids[i].itemId != itemId) continue;
            int n = Math.Min(count - taken, grids[i].count);
            grids[i].count -= n;
            taken += n;
            if (grids[i].count == 0) grids[i].itemId = 0;
        }
        return taken;
    }
}

public sealed class DeliveryPackage
{
    public ItemGrid[] grids;

    // Takes up to count of itemId from one slot; count comes back as what was taken.
    public void TakeItemFromGrid(int gridIndex, ref int itemId, ref int count, ref int inc)
    {
        inc = 0;
        if (grids[gridIndex].itemId != itemId) { count = 0; return; }
        count = Math.Min(count, grids[gridIndex].count);
        grids[gridIndex].count -= count;
    }
}
