using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.Combat;

/// <summary>
/// Drives every turret on one ship. It finds them among the ship's blocks, picks one shared target,
/// aims with lead and fires through the projectile manager.
/// </summary>
public class TurretController
{
    private readonly Ship _ship;
    private readonly List<Turret> _turrets = new();
    private readonly ProjectileManager _projectileManager;

    public IReadOnlyList<Turret> Turrets => _turrets;

    // Auto-targeting settings
    public bool GlobalAutoTarget { get; set; } = true; // All turrets auto-track when enabled

    // Target selection - ships within range to engage
    public List<Ship> PotentialTargets { get; } = new();

    // Current global target (closest target in range)
    public Ship? CurrentTarget { get; private set; }

    // Target velocity tracking for lead calculation
    public Dictionary<Ship, Vector3> TargetVelocities { get; } = new();

    // Manual override - use a specific world position instead of auto-target
    public Vector3? ManualTargetPosition { get; set; }

    // Maximum range to search for targets
    public float MaxTargetRange { get; set; } = 1000f;
    
    // Raised whenever a turret fires
    public event System.Action? OnTurretFired;

    public TurretController(Ship ship, ProjectileManager projectileManager)
    {
        _ship = ship;
        _projectileManager = projectileManager;
    }

    // Rebuild turret list from ship blocks
    public void RebuildTurretList()
    {
        // Every Turret object is replaced, so cooldowns and current rotations start over after a
        // rebuild.
        _turrets.Clear();

        foreach (var chunk in _ship.Chunks.Values)
        {
            // Chunks are 16 blocks per side. Ship block coordinate = chunk coordinate * 16 + local
            // index; for example, chunk (-1,0,2) with local (3,0,5) gives (-13,0,37).
            var baseBlockPos = new Point3(
                chunk.ChunkCoord.X * 16,
                chunk.ChunkCoord.Y * 16,
                chunk.ChunkCoord.Z * 16);

            for (int lx = 0; lx < 16; lx++)
            {
                for (int ly = 0; ly < 16; ly++)
                {
                    for (int lz = 0; lz < 16; lz++)
                    {
                        var block = chunk.Blocks[lx, ly, lz];

                        // Check if this block is a turret
                        if (block.TypeId == 6)
                        {
                            var blockPos = new Point3(
                                baseBlockPos.X + lx,
                                baseBlockPos.Y + ly,
                                baseBlockPos.Z + lz);

                            var blockType = BlockDatabase.GetBlockType(block.TypeId);
                            // Unknown block types fall back to 25 damage and 500 range. Each new
                            // turret copies the global auto-target flag as it is at rebuild time.
                            var turret = new Turret(blockPos, block.Facing)
                            {
                                Damage = blockType?.WeaponDamage ?? 25f,
                                Range = blockType?.WeaponRange ?? 500f,
                                AutoTarget = GlobalAutoTarget
                            };

                            _turrets.Add(turret);
                        }
                    }
                }
            }
        }
    }

    // Get turret at specific block position
    public Turret? GetTurretAt(Point3 blockPos)
    {
        // Linear scan that returns the first turret at the position, or null.
        foreach (var turret in _turrets)
        {
            if (turret.BlockPosition.X == blockPos.X &&
                turret.BlockPosition.Y == blockPos.Y &&
                turret.BlockPosition.Z == blockPos.Z)
            {
                return turret;
            }
        }
        return null;
    }

    // Update all turrets
    public void Update(float deltaTime)
    {
        // Update target selection for all turrets
        if (GlobalAutoTarget)
        {
            // Refreshed only in auto mode. In manual mode the last target stays set but is not
            // used for firing.
            CurrentTarget = FindBestTarget();
        }
        
        for (int i = 0; i < _turrets.Count; i++)
        {
            var turret = _turrets[i];
            turret.UpdateCooldown(deltaTime);

            // Get target position - use current target or manual target
            Vector3? worldTarget = null;
            
            // A turret whose own auto flag is off follows ManualTargetPosition even while global
            // auto mode is on. With no manual position it recenters.
            if (turret.AutoTarget && GlobalAutoTarget)
            {
                if (CurrentTarget != null)
                {
                    // Auto-target: use current target's position with lead calculation
                    var leadPoint = CalculateLeadPoint(turret, CurrentTarget.Position, GetTargetVelocity(CurrentTarget));
                    worldTarget = leadPoint;
                    turret.TargetShip = CurrentTarget;
                }
            }
            else
            {
                // Use manual target
                worldTarget = ManualTargetPosition;
                turret.TargetShip = null;
            }

            // Calculate aim
            if (worldTarget.HasValue)
            {
                turret.AimAt(worldTarget.Value, _ship);
            }
            else
            {
                // With no target, aim returns to zero yaw and pitch.
                turret.TargetYaw = 0;
                turret.TargetPitch = 0;
                turret.TargetPosition = null;
            }

            // Update rotation towards target
            turret.UpdateRotation(deltaTime);

            // Fire if auto-targeting, target is in range and aimed
            if (GlobalAutoTarget && CurrentTarget != null)
            {
                // This is the block center (+0.5 on each axis) in world space. Range is measured
                // from here to the target's position, not to the lead point.
                var turretWorldPos = Vector3.Transform(
                    new Vector3(turret.BlockPosition.X + 0.5f, turret.BlockPosition.Y + 0.5f, turret.BlockPosition.Z + 0.5f),
                    _ship.WorldMatrix);
                
                float distToTarget = Vector3.Distance(turretWorldPos, CurrentTarget.Position);
                // Firing happens only in global auto mode, so manual aiming never fires from
                // Update.
                if (distToTarget <= turret.Range && turret.CanFire() && turret.IsAimedAtTarget(0.15f))
                {
                    FireTurret(turret);
                }
            }
        }
    }

    // Set manual target position (for manual mode)
    public void SetManualTarget(Vector3 worldPosition)
    {
        // Switches the controller and every turret to manual, overwriting each turret's own auto
        // flag.
        ManualTargetPosition = worldPosition;
        foreach (var turret in _turrets)
        {
            turret.AutoTarget = false;
        }
        GlobalAutoTarget = false;
    }

    // Clear manual target
    public void ClearManualTarget()
    {
        // Restores auto mode on every turret, discarding any per-turret setting.
        ManualTargetPosition = null;
        GlobalAutoTarget = true;
        foreach (var turret in _turrets)
        {
            turret.AutoTarget = true;
        }
    }

    // Toggle between auto and manual targeting mode
    public void ToggleTargetingMode()
    {
        // Forces every turret to the new global mode.
        GlobalAutoTarget = !GlobalAutoTarget;
        foreach (var turret in _turrets)
        {
            turret.AutoTarget = GlobalAutoTarget;
        }
    }

    // Find the best (closest) target within range
    private Ship? FindBestTarget()
    {
        Ship? best = null;
        // Starting at MaxTargetRange with a strict comparison excludes targets at or beyond range.
        // Ties keep the earlier list entry, and an empty list gives null.
        float bestDist = MaxTargetRange;
        
        foreach (var target in PotentialTargets)
        {
            if (target == _ship) continue; // Don't target self
            
            // Measured from the ship's position, not from a turret, so the chosen target may still
            // be outside a given turret's Range.
            float dist = Vector3.Distance(_ship.Position, target.Position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = target;
            }
        }
        
        return best;
    }

    // Fire a turret
    public void FireTurret(Turret turret)
    {
        // Checked again because callers can reach this public method directly.
        if (!turret.CanFire()) return;

        var direction = turret.GetFireDirection(_ship);
        
        // Get actual barrel world positions from model hierarchy
        var block = _ship.GetBlockAt(turret.BlockPosition);
        var blockType = BlockDatabase.GetBlockType(block.TypeId);
        var model = blockType?.Model;
        
        // Calculate block's world transform
        var blockPivotOffset = blockType?.ModelPivotOffset ?? Vector3.Zero;
        var blockRotation = block.GetRotationMatrix();
        // Block center in ship space, matching the +0.5 offset used for aiming. In the matrix
        // below the pivot offset follows the 0.01 scale, so it is in scaled block units, not model
        // units.
        var blockWorldPos = new Vector3(
            turret.BlockPosition.X + 0.5f,
            turret.BlockPosition.Y + 0.5f,
            turret.BlockPosition.Z + 0.5f);
        
        // Full block world matrix: Scale → PivotOffset → Rotation → Translation → ShipWorld
        var blockWorldMatrix = Matrix.CreateScale(0.01f) *
                               Matrix.CreateTranslation(blockPivotOffset) *
                               blockRotation *
                               Matrix.CreateTranslation(blockWorldPos) *
                               _ship.WorldMatrix;
        
        // Get barrel positions using the actual block world transform
        var barrelPositions = turret.GetBarrelWorldPositions(_ship, model, blockWorldMatrix);
        
        // Every barrel spawns its own projectile, all with the same direction. With no barrels
        // found, one projectile comes from the single barrel position.
        if (barrelPositions.Count > 0)
        {
            // Fire from each barrel
            foreach (var barrelPos in barrelPositions)
            {
                _projectileManager.Spawn(
                    barrelPos,
                    direction,
                    turret.ProjectileSpeed,
                    turret.Damage,
                    turret.Range,
                    turret.ProjectileColor,
                    _ship
                );
            }
        }
        else
        {
            // Fallback to single emission point
            var barrelPosition = turret.GetBarrelWorldPosition(_ship);
            _projectileManager.Spawn(
                barrelPosition,
                direction,
                turret.ProjectileSpeed,
                turret.Damage,
                turret.Range,
                turret.ProjectileColor,
                _ship
            );
        }

        // Cooldown and the event trigger once per call, however many barrels fired.
        turret.Fire();
        OnTurretFired?.Invoke();
    }

    // Calculate lead point for moving target
    private Vector3 CalculateLeadPoint(Turret turret, Vector3 targetPosition, Vector3 targetVelocity)
    {
        // Simple lead calculation based on distance and projectile speed
        var turretWorldPos = Vector3.Transform(
            new Vector3(turret.BlockPosition.X + 0.5f, turret.BlockPosition.Y + 0.5f, turret.BlockPosition.Z + 0.5f),
            _ship.WorldMatrix);

        var direction = targetPosition - turretWorldPos;
        float distance = direction.Length();

        // Speeds under 0.1 m/s and targets nearer than 10 m are aimed at directly.
        if (targetVelocity.Length() < WorldConstants.MetersToWorld(0.1f) || distance < WorldConstants.MetersToWorld(10f))
            return targetPosition; // No lead needed for stationary or close targets

        // Estimate time to impact based on projectile speed
        float projectileSpeed = turret.ProjectileSpeed;
        // Guards the division below against zero or tiny speeds.
        if (projectileSpeed < 0.001f)
            return targetPosition;

        // Single-step estimate that uses the current distance, not the distance to the predicted
        // point. Example: distance 200 at speed 100 gives 2 s, so a target moving at (10,0,0) is
        // led 20 units along X. Lead time is capped at 5 s.
        float timeToImpact = distance / projectileSpeed;

        // Limit lead time to avoid extreme predictions
        timeToImpact = MathF.Min(timeToImpact, 5f);

        // Predict future position
        return targetPosition + (targetVelocity * timeToImpact);
    }

    // Get velocity for a target ship (from tracked velocities)
    private Vector3 GetTargetVelocity(Ship targetShip)
    {
        // Untracked ships count as stationary, so they get no lead.
        if (TargetVelocities.TryGetValue(targetShip, out var vel))
            return vel;
        return Vector3.Zero;
    }

    // Fire all turrets that are ready
    public void FireAll()
    {
        // Fires every ready turret regardless of aim, range or targeting mode.
        foreach (var turret in _turrets)
        {
            if (turret.CanFire())
            {
                FireTurret(turret);
            }
        }
    }
}
