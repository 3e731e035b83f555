/*
 * Builds sample ships by creating an empty Ship and placing blocks one coordinate at a time
 * through SetBlockAt. Coordinates are ship-local block positions, with y starting at 0 and x and z
 * roughly centered on zero. Each method keeps no state between calls and returns a newly filled
 * ship.
 */
using System;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// Factory for creating example/test ships.
    /// </summary>
    public static class ShipFactory
    {
        /// <summary>
        /// Create a simple spaceship for testing.
        /// A small hull with engine block at the back.
        /// </summary>
        public static Ship CreateTestShip()
        {
            Ship ship = new Ship();
            
            // Main hull - 5×3×9 block spaceship
            for (int x = -2; x <= 2; x++)
            {
                for (int y = 0; y <= 2; y++)
                {
                    for (int z = -4; z <= 4; z++)
                    {
                        // Skip some blocks to create ship shape
                        if (z > 2)
                        {
                            // Tapered nose
                            int maxRadius = 2 - (z - 2);
                            // At z=3 both limits are 1, so only |x|<=1 and y<=1 remain. At z=4
                            // both are 0, leaving the single column x=0, y=0.
                            int maxHeight = 2 - (z - 2);
                            if (Math.Abs(x) > maxRadius || y > maxHeight)
                                continue;
                        }
                        
                        if (z < -2)
                        {
                            // Tapered rear
                            int minRadius = 2 + (z + 2) / 2;
                            if (Math.Abs(x) > Math.Max(1, minRadius))
                                continue;
                        }
                        
                        ship.SetBlockAt(x, y, z, Block.Create(1));
                    }
                }
            }
            
            // Cockpit (glass) on top
            for (int x = -1; x <= 1; x++)
            {
                // y=3 is one layer above the hull's top (y=2). These cockpit rows sit over z=2 and
                // z=3, where the nose still has blocks at y<=1 or wider.
                ship.SetBlockAt(x, 3, 2, Block.Create(2));
                ship.SetBlockAt(x, 3, 3, Block.Create(2));
            }
            ship.SetBlockAt(0, 3, 4, Block.Create(2));
            
            // Wings
            for (int z = -2; z <= 1; z++)
            {
                // Left wing
                ship.SetBlockAt(-3, 0, z, Block.Create(1));
                ship.SetBlockAt(-4, 0, z, Block.Create(1));
                // The wings lie on the bottom layer y=0, starting just outside the hull's |x|<=2.
                // Each wing reaches |x|=5 only at z=-1 and z=0.
                if (z >= -1 && z <= 0)
                    ship.SetBlockAt(-5, 0, z, Block.Create(1));
                
                // Right wing
                ship.SetBlockAt(3, 0, z, Block.Create(1));
                ship.SetBlockAt(4, 0, z, Block.Create(1));
                if (z >= -1 && z <= 0)
                    ship.SetBlockAt(5, 0, z, Block.Create(1));
            }
            
            // Engine block at the back (3×2)
            ship.SetBlockAt(-1, 0, -5, Block.Create(3));
            // z=-5 is one step behind the last hull slice (z=-4), so the engine blocks extend the
            // rear.
            ship.SetBlockAt(0, 0, -5, Block.Create(3));
            ship.SetBlockAt(1, 0, -5, Block.Create(3));
            ship.SetBlockAt(-1, 1, -5, Block.Create(3));
            ship.SetBlockAt(0, 1, -5, Block.Create(3));
            ship.SetBlockAt(1, 1, -5, Block.Create(3));
            
            return ship;
        }
        
        /// <summary>
        /// Create a simple cube ship for testing.
        /// </summary>
        public static Ship CreateCubeShip(int size = 8)
        {
            Ship ship = new Ship();
            // For an odd size such as 7, halfSize is 3, so x and z span -3..2 (6 blocks) while y
            // spans 0..6 (7 blocks).
            int halfSize = size / 2;
            
            for (int x = -halfSize; x < halfSize; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    for (int z = -halfSize; z < halfSize; z++)
                    {
                        ship.SetBlockAt(x, y, z, Block.Create(1));
                    }
                }
            }
            
            return ship;
        }
        
        /// <summary>
        /// Create a hollow cube ship (solid outer walls only).
        /// </summary>
        public static Ship CreateHollowCubeShip(int size = 8, int wallThickness = 1)
        {
            Ship ship = new Ship();
            int halfSize = size / 2;
            
            for (int x = -halfSize; x < halfSize; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    for (int z = -halfSize; z < halfSize; z++)
                    {
                        // Only the outer shell is solid
                        bool isEdge = x < -halfSize + wallThickness || x >= halfSize - wallThickness ||
                                     y < wallThickness || y >= size - wallThickness ||
                                     z < -halfSize + wallThickness || z >= halfSize - wallThickness;
                        
                        if (isEdge)
                        {
                            ship.SetBlockAt(x, y, z, Block.Create(1));
                        }
                    }
                }
            }
            
            return ship;
        }
    }
}
