using System;

namespace QuavaVex.LogisticsArchitect
{
    // Normal inventory carrier source
    internal sealed class PlayerStock : ICarrierStock
    {
        private readonly Player player; // Owner inventory
        private readonly PlanetData planet; // Scoped planet

        // Stock constructor
        public PlayerStock(Player player, PlanetData planet)
        {
            this.player = player; // Store player
            this.planet = planet; // Store planet
        }

        // Remove carriers directly
        public int Take(int item, int requested)
        {
            if (player == null || planet == null || !ReferenceEquals(player.planetData, planet) || item <= 0 || requested <= 0)
            {
                return 0; // Skip invalid
            }
            int inInc = 0; // Inc remainder
            int moved = player.package == null ? 0 : player.package.TakeItem(item, requested, out inInc); // Main pack take
            DeliveryPackage delivery = player.deliveryPackage; // Main delivery
            if (moved >= requested || delivery == null || delivery.grids == null)
            {
                return moved; // End if fulfilled
            }
            for (int index = delivery.grids.Length - 1; index >= 0 && moved < requested; index--)
            {
                if (delivery.grids[index].itemId == item && delivery.grids[index].count > 0)
                {
                    int requestedItem = item; // Requested item
                    int count = Math.Min(requested - moved, delivery.grids[index].count); // Sub stock take
                    delivery.TakeItemFromGrid(index, ref requestedItem, ref count, ref inInc); // Update grid
                    moved += count; // Add moved
                }
            }
            return moved; // Result count
        }
    }
}
