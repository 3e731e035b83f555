/*
 * Holds a ship's combined physical and system figures and builds them by walking every non-air
 * block of every chunk. ComputeFromShip looks up each block's type and sums mass weighted by block
 * center. It splits each thruster's rotated push into six axis totals and sums or takes maxima of
 * the other per-type values. It then fills in defaults for thrust axes that came out empty.
 * GetMaxAcceleration turns those axis totals into an acceleration for a given direction.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Computed ship statistics from blocks
/// </summary>
public class ShipStats
{
    // Basic stats
    public float Mass { get; set; }
    public Vector3 CenterOfMass { get; set; }
    public float MomentOfInertia { get; set; }
    public int BlockCount { get; set; }

    // Thruster stats
    public float ThrustForward { get; set; }
    public float ThrustBackward { get; set; }
    public float ThrustUp { get; set; }
    public float ThrustDown { get; set; }
    public float ThrustRight { get; set; }
    public float ThrustLeft { get; set; }
    public int ThrusterCount { get; set; }

    /// <summary>
    /// Get max acceleration in a direction
    /// </summary>
    public float GetMaxAcceleration(Vector3 direction)
    {
        // Each positive or negative component of the direction draws on the matching axis total,
        // scaled by the component's size. With forward 100, right 50 and mass 20, direction (0.6,
        // 0, 0.8) gives (80 + 30) / 20 = 5.5. ComputeFromShip keeps Mass at 0.1 or more, so this
        // guard only matters for values set by hand.
        if (Mass <= 0) return 0;

        float thrust = 0;
        if (direction.Z > 0) thrust += ThrustForward * direction.Z;
        if (direction.Z < 0) thrust += ThrustBackward * (-direction.Z);
        if (direction.Y > 0) thrust += ThrustUp * direction.Y;
        if (direction.Y < 0) thrust += ThrustDown * (-direction.Y);
        if (direction.X > 0) thrust += ThrustRight * direction.X;
        if (direction.X < 0) thrust += ThrustLeft * (-direction.X);

        return thrust / Mass;
    }

    // Power stats
    public float PowerGeneration { get; set; }
    public float PowerStorage { get; set; }
    public float PowerConsumption { get; set; }
    /// <summary>
    /// Positive when generation exceeds consumption.
    /// </summary>
    public float PowerBalance => PowerGeneration - PowerConsumption;

    // Other stats
    public float ShieldStrength { get; set; }
    public int CargoCapacity { get; set; }
    public float MiningPower { get; set; }
    public float MiningRange { get; set; }
    public float SensorRange { get; set; }
    public float WeaponDamage { get; set; }
    public float WeaponRange { get; set; }

    // Flags
    public bool HasCockpit { get; set; }

    public static ShipStats ComputeFromShip(Ship ship)
    {
        var stats = new ShipStats();

        float totalMass = 0;
        Vector3 weightedPosition = Vector3.Zero;
        int blockCount = 0;
        int thrusterCount = 0;

        // Thruster accumulators
        float thrustF = 0, thrustB = 0, thrustU = 0, thrustD = 0, thrustR = 0, thrustL = 0;

        // Power accumulators
        float powerGen = 0, powerStore = 0, powerConsume = 0;

        // Other accumulators
        float shields = 0, weaponDmg = 0, weaponRange = 0;
        float miningPower = 0, miningRange = 0, sensorRange = 0;
        int cargo = 0;
        bool hasCockpit = false;

        foreach (var chunk in ship.Chunks.Values)
        {
            // Chunk blocks are indexed 0 to 15 on each axis.
            for (int x = 0; x < 16; x++)
            for (int y = 0; y < 16; y++)
            for (int z = 0; z < 16; z++)
            {
                var block = chunk.Blocks[x, y, z];
                if (block.IsAir) continue;

                var blockType = BlockDatabase.GetBlockType(block.TypeId);
                // A block whose type id has no database entry adds nothing, not even to
                // BlockCount.
                if (blockType == null) continue;

                var worldPos = Ship.ChunkToBlockCoord(chunk.ChunkCoord, new Point3(x, y, z));

                // Mass
                float blockMass = blockType.Mass;
                totalMass += blockMass;
                // Adding 0.5 on each axis weights the block's center rather than its corner.
                weightedPosition += (worldPos.ToVector3() + new Vector3(0.5f)) * blockMass;
                blockCount++;

                // Thrusters
                if (blockType.ThrustPower > 0)
                {
                    thrusterCount++;
                    var rotation = block.GetRotationMatrix();
                    // The type's ThrustDirection is rotated by the block's orientation and
                    // negated, so the thruster counts toward the axis opposite that rotated
                    // vector. A diagonal result splits its power across axes by component.
                    var thrustDir = -Vector3.TransformNormal(blockType.ThrustDirection, rotation);
                    float power = blockType.ThrustPower;

                    if (thrustDir.Z > 0) thrustF += power * thrustDir.Z;
                    if (thrustDir.Z < 0) thrustB += power * (-thrustDir.Z);
                    if (thrustDir.Y > 0) thrustU += power * thrustDir.Y;
                    if (thrustDir.Y < 0) thrustD += power * (-thrustDir.Y);
                    if (thrustDir.X > 0) thrustR += power * thrustDir.X;
                    if (thrustDir.X < 0) thrustL += power * (-thrustDir.X);
                }

                // Power
                powerGen += blockType.PowerGeneration;
                powerStore += blockType.PowerStorage;
                powerConsume += blockType.PowerConsumption;

                // Other
                shields += blockType.ShieldStrength;
                cargo += blockType.CargoCapacity;

                if (blockType.MiningPower > 0)
                {
                    miningPower += blockType.MiningPower;
                    // Mining, sensor and weapon ranges keep the largest value of any block, while
                    // mining power, weapon damage and the other amounts add up.
                    miningRange = Math.Max(miningRange, blockType.MiningRange);
                }

                sensorRange = Math.Max(sensorRange, blockType.SensorRange);

                if (blockType.WeaponDamage > 0)
                {
                    weaponDmg += blockType.WeaponDamage;
                    weaponRange = Math.Max(weaponRange, blockType.WeaponRange);
                }

                if (blockType.IsCockpit) hasCockpit = true;
            }
        }

        // Finalize mass
        stats.Mass = Math.Max(totalMass, 0.1f);
        stats.BlockCount = blockCount;
        stats.ThrusterCount = thrusterCount;

        if (totalMass > 0)
        {
            stats.CenterOfMass = weightedPosition / totalMass;
        }
        // Inertia is a fixed multiple of mass, not computed from block positions.
        stats.MomentOfInertia = stats.Mass * 10; // Simplified

        // Thruster totals
        stats.ThrustForward = thrustF;
        stats.ThrustBackward = thrustB;
        stats.ThrustUp = thrustU;
        stats.ThrustDown = thrustD;
        stats.ThrustRight = thrustR;
        stats.ThrustLeft = thrustL;

        // Provide base thrust if no thrusters (for testing)
        float baseThrust = stats.Mass * 5;
        if (stats.ThrustForward == 0) stats.ThrustForward = baseThrust;
        if (stats.ThrustBackward == 0) stats.ThrustBackward = baseThrust * 0.5f;
        if (stats.ThrustUp == 0) stats.ThrustUp = baseThrust * 0.3f;
        if (stats.ThrustDown == 0) stats.ThrustDown = baseThrust * 0.3f;
        if (stats.ThrustRight == 0) stats.ThrustRight = baseThrust * 0.3f;
        if (stats.ThrustLeft == 0) stats.ThrustLeft = baseThrust * 0.3f;

        // Power totals
        stats.PowerGeneration = powerGen;
        stats.PowerStorage = powerStore;
        stats.PowerConsumption = powerConsume;

        // Other totals
        stats.ShieldStrength = shields;
        stats.CargoCapacity = cargo;
        stats.MiningPower = miningPower;
        stats.MiningRange = miningRange;
        stats.SensorRange = sensorRange;
        stats.WeaponDamage = weaponDmg;
        stats.WeaponRange = weaponRange;
        stats.HasCockpit = hasCockpit;

        return stats;
    }

    public override string ToString()
    {
        return $"Mass: {Mass:F1}, Blocks: {BlockCount}, Thrusters: {ThrusterCount}, " +
               $"Thrust F/B: {ThrustForward:F0}/{ThrustBackward:F0}, " +
               $"Power: {PowerGeneration:F0}/{PowerConsumption:F0}, " +
               $"Shields: {ShieldStrength:F0}, Cargo: {CargoCapacity}";
    }
}
