/*
 * Wraps one voxel ship for AI use, bundling the Ship, its ShipController and an AIController while
 * tracking health, target and mesh state. The constructor assigns ShipType before creating the
 * AIController, because the controller reads the type to set its ranges. Health is the live block
 * count: TakeDamage carves blocks out, then RecalculateHealth updates Health and MaxHealth and
 * marks the ship destroyed at zero. Each Update runs the AI, then the controller, then the
 * turrets, and does nothing once the ship is destroyed.
 */
using System;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.Combat;

namespace StarmadeRemake.AI
{
    public class AIShip : IDisposable
    {
        /// <summary>
        /// Shared by all instances; each construction takes the next id, starting at 1.
        /// </summary>
        private static int _nextId = 1;
        private readonly ProjectileManager _projectileManager;

        public int Id { get; }
        public Ship Ship { get; }
        public ShipController Controller { get; }
        public AIController AI { get; }
        public AIShipType ShipType { get; }
        
        /// <summary>
        /// This is zero until MaxHealth is set, which is below the controller's evade threshold, so
        /// RecalculateHealth needs to run before the first Update.
        /// </summary>
        public float HealthPercent => MaxHealth > 0 ? Health / MaxHealth : 0f;
        public bool IsDestroyed { get; private set; }

        public string Name { get; set; }
        public AIFaction Faction { get; set; } = AIFaction.Hostile;
        public Ship Target { get; set; }
        /// <summary>
        /// Feeds the controller's intercept and closing-speed math. This class sets it only in
        /// SetTarget, so callers keep it current.
        /// </summary>
        public Vector3 TargetVelocity { get; set; } = Vector3.Zero;
        public float Health { get; private set; } = 100f;
        /// <summary>
        /// Starts unset (0) until RecalculateHealth sets it from the real block count.
        /// </summary>
        public float MaxHealth { get; private set; }
        public float DetectionRange { get; set; }
        public float CombatRange { get; set; }
        /// <summary>
        /// Starts true so that meshes get built once, and MarkMeshesBuilt clears it.
        /// </summary>
        public bool NeedsMeshRebuild { get; private set; } = true;

        public AIShip(
            AIShipType type,
            ProjectileManager projectileManager)
        {
            Id = _nextId++;
            ShipType = type;
            _projectileManager = projectileManager;

            Ship = new Ship();
            Controller = new ShipController(Ship);
            AI = new AIController(this);

            ConfigureForType(type);
            Name = $"{type} #{Id}";
        }

        /// <summary>
        /// CombatRange is the Attack state's ideal standoff distance, and it also sets the turrets'
        /// reach.
        /// </summary>
        private void ConfigureForType(AIShipType type)
        {
            switch (type)
            {
                case AIShipType.Scout:
                    DetectionRange = WorldConstants.MetersToWorld(100000f); // Scout: 100km detection
                    CombatRange = WorldConstants.MetersToWorld(500f);
                    break;

                case AIShipType.Fighter:
                    DetectionRange = WorldConstants.MetersToWorld(80000f); // Fighter: 80km detection
                    CombatRange = WorldConstants.MetersToWorld(800f);
                    break;

                case AIShipType.Gunship:
                    DetectionRange = WorldConstants.MetersToWorld(120000f); // Gunship: 120km detection
                    CombatRange = WorldConstants.MetersToWorld(1000f);
                    break;
            }
        }

        public void InitializeTurrets()
        {
            Ship.InitializeTurrets(_projectileManager);
            if (Ship.TurretController != null)
            {
                Ship.TurretController.GlobalAutoTarget = true;
                // Turrets reach 1.5 times the combat range, which is 1200 m for a Fighter.
                Ship.TurretController.MaxTargetRange = CombatRange * 1.5f;
            }
        }

        /// <summary>
        /// MaxHealth only grows: it is set on the first call and raised whenever blocks are added.
        /// Losing blocks therefore lowers HealthPercent, while adding blocks can lift the ceiling.
        /// </summary>
        public void RecalculateHealth()
        {
            int blockCount = Ship.GetTotalBlockCount();
            
            // If this is the first time we're calculating health, 
            // or if the ship has more blocks than we thought, update MaxHealth.
            if (MaxHealth <= 0f || blockCount > MaxHealth)
            {
                MaxHealth = blockCount;
            }
            
            Health = blockCount;
            
            if (Health <= 0)
            {
                IsDestroyed = true;
            }
        }

        public void TakeDamage(float damage, Vector3 hitPoint)
        {
            // Convert hit point to local block space
            Vector3 localHitPoint = Vector3.Transform(hitPoint - Ship.Position, Quaternion.Inverse(Ship.Rotation)) / 2e-05f;
            
            // Damage radius based on damage amount (one block of radius per 25 damage)
            int radius = (int)(damage / 25f);
            
            // Rounding picks the block nearest to the hit.
            int centerX = (int)System.MathF.Round(localHitPoint.X);
            int centerY = (int)System.MathF.Round(localHitPoint.Y);
            int centerZ = (int)System.MathF.Round(localHitPoint.Z);
            
            // Clears a sphere of blocks. Damage of 60 gives a radius of 2, clearing every block
            // within distance 2 of the center; damage under 25 gives radius 0, so only the center
            // block goes.
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        if (dx * dx + dy * dy + dz * dz <= radius * radius)
                        {
                            // Air blocks are skipped, so only solid blocks are rewritten.
                            if (!Ship.GetBlockAt(centerX + dx, centerY + dy, centerZ + dz).IsAir)
                            {
                                Ship.SetBlockAt(centerX + dx, centerY + dy, centerZ + dz, Block.Air);
                            }
                        }
                    }
                }
            }
            
            // The mesh flag, health and controller stats are all refreshed after the blocks
            // change.
            NeedsMeshRebuild = true;
            RecalculateHealth();
            Controller.InvalidateStats();
        }

        public void Update(float deltaTime)
        {
            if (IsDestroyed) return;
            
            // The AI sets thrust and rotation first, so the controller integrates this frame's
            // commands.
            AI.Update(deltaTime);
            Controller.Update(deltaTime);
            
            Ship.UpdateTurretsIfDirty();
            Ship.TurretController?.Update(deltaTime);
        }

        public void SetTarget(Ship target, Vector3 targetVelocity = default)
        {
            Target = target;
            TargetVelocity = targetVelocity;
            
            // A null target leaves the turrets' existing target list as it was.
            if (Ship.TurretController != null && target != null)
            {
                Ship.TurretController.PotentialTargets.Clear();
                Ship.TurretController.PotentialTargets.Add(target);
            }
        }

        public void MarkMeshesBuilt()
        {
            NeedsMeshRebuild = false;
        }

        public void MarkForMeshRebuild()
        {
            NeedsMeshRebuild = true;
            // Every chunk is marked dirty, not just the ones that changed.
            foreach (var chunk in Ship.Chunks.Values)
            {
                chunk.IsDirty = true;
            }
        }

        public void Dispose()
        {
            Ship.DisposeMeshes();
        }
    }
}
