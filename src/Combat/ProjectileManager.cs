using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.AI;

namespace StarmadeRemake.Combat;

/// <summary>
/// Manages projectile spawning, updating, and collision detection.
/// </summary>
public class ProjectileManager
{
    /// <summary>
    /// Kept in spawn order, so index 0 is always the oldest bolt; Spawn relies on this when it
    /// evicts.
    /// </summary>
    private readonly List<Projectile> _projectiles = new();
    /// <summary>
    /// Reused every frame so removals do not allocate, and they are made after the loop because the
    /// list cannot change while it is being enumerated.
    /// </summary>
    private readonly List<Projectile> _toRemove = new();

    /// <summary>
    /// All active projectiles.
    /// </summary>
    public IReadOnlyList<Projectile> Projectiles => _projectiles;

    /// <summary>
    /// Target ships to check for collisions.
    /// </summary>
    public List<Ship> TargetShips { get; } = new();

    /// <summary>
    /// AI Ship mapping for taking damage.
    /// </summary>
    public Dictionary<Ship, AIShip> ShipToAIShip { get; } = new();

    /// <summary>
    /// Maximum number of simultaneous projectiles (performance limit).
    /// </summary>
    public int MaxProjectiles { get; set; } = 500;

    /// <summary>
    /// Event fired when a projectile hits a target.
    /// </summary>
    public event Action<ProjectileHit>? OnProjectileHit;

    /// <summary>
    /// Spawn a new projectile.
    /// </summary>
    public Projectile Spawn(Vector3 position, Vector3 direction, float speed, float damage, float maxRange, Color color, Ship? owner = null)
    {
        // Enforce performance limit
        if (_projectiles.Count >= MaxProjectiles && _projectiles.Count > 0)
        {
            // Remove oldest projectile
            _projectiles.RemoveAt(0);
        }

        // With the default cap, a 501st bolt first evicts the oldest live bolt, so the count never
        // goes above 500.
        var projectile = new Projectile(position, direction, speed, damage, maxRange, color, owner);
        _projectiles.Add(projectile);
        return projectile;
    }

    /// <summary>
    /// Update all projectiles and check for collisions.
    /// </summary>
    public void Update(float deltaTime)
    {
        _toRemove.Clear();

        foreach (var projectile in _projectiles)
        {
            // Update position
            projectile.Update(deltaTime);

            // Bolts that expire by range or lifetime in this step are not tested for hits.
            if (!projectile.IsExpired)
            {
                // Check collision against all target ships
                CheckCollisions(projectile);
            }

            // Mark for removal if expired/hit
            if (projectile.IsExpired)
            {
                _toRemove.Add(projectile);
            }
        }

        // Remove expired/hit projectiles
        foreach (var proj in _toRemove)
        {
            _projectiles.Remove(proj);
        }
    }

    /// <summary>
    /// Check projectile collision against all target ships.
    /// </summary>
    private void CheckCollisions(Projectile projectile)
    {
        // Ships are checked in list order and the bolt stops at the first hit, so where hulls
        // overlap the ship earlier in the list takes the damage.
        foreach (var ship in TargetShips)
        {
            // Don't hit own ship
            if (ship == projectile.Owner)
                continue;

            // Quick distance check against the estimated ship radius first
            float shipRadius = GetShipRadius(ship);
            // Uses the bolt's current position only, so a bolt that passed through the radius in a
            // single step can be skipped here.
            float dist = Vector3.Distance(projectile.Position, ship.Position);
            
            // The 50-unit floor in GetShipRadius dominates, so in practice this coarse test passes
            // anything within about 50 units.
            if (dist > shipRadius + projectile.TrailLength) // Only check if within radius
                continue;

            // Detailed block-level test using previous position for swept collision
            if (CheckShipCollision(projectile, ship, out var hitBlock, out var hitPoint))
            {
                // Apply damage
                if (ShipToAIShip.TryGetValue(ship, out var aiShip))
                {
                    // AI ships handle damage through their own TakeDamage, centred on the block hit
                    // (the sample point can lie a block outside the hull); only ships without an AI
                    // entry lose a block directly here.
                    aiShip.TakeDamage(projectile.Damage, Vector3.Transform(hitBlock.ToVector3(), ship.WorldMatrix));
                }
                else
                {
                    ApplyDamage(ship, hitBlock, projectile.Damage);
                }

                // Fire event for effects (sparks, shake, etc.)
                OnProjectileHit?.Invoke(new ProjectileHit
                {
                    Ship = ship,
                    BlockPosition = hitBlock,
                    HitPoint = hitPoint,
                    Damage = projectile.Damage
                });

                // Projectile is consumed
                projectile.IsExpired = true;
                // One bolt hits at most one ship.
                break;
            }
        }
    }

    /// <summary>
    /// Rough estimate of ship radius based on block count.
    /// </summary>
    private float GetShipRadius(Ship ship)
    {
        // Just a rough heuristic:
        int blocks = ship.Chunks.Count * 16 * 16; 
        // Chunk count times 256 stands in for block count; the scaled cube-root term is tiny, so
        // the result is close to 50 for any ship size.
        return MathF.Pow(blocks, 1.0f/3.0f) * 2e-05f * 0.5f + 50f;
    }

    /// <summary>
    /// Check if projectile segment intersects any block in ship by stepping along the segment in ship local space.
    /// Uses PreviousPosition for swept collision to catch fast-moving projectiles.
    /// </summary>
    private bool CheckShipCollision(Projectile projectile, Ship ship, out Point3 hitBlock, out Vector3 hitPoint)
    {
        // Defaults are returned on a miss, so callers must read them only when the method returns
        // true.
        hitBlock = new Point3(0, 0, 0);
        hitPoint = Vector3.Zero;
        
        // Transform segment to ship local space (positions AND direction)
        var invWorld = Matrix.Invert(ship.WorldMatrix);
        var localStart = Vector3.Transform(projectile.PreviousPosition, invWorld);
        var localEnd = Vector3.Transform(projectile.Position, invWorld);
        var localDir = localEnd - localStart; // Transformed direction/delta
        
        // Guard against zero-length
        float dirLength = localDir.Length();
        // A step shorter than 0.001 block units is treated as no movement, so a stationary bolt
        // never hits.
        if (dirLength < 0.001f) return false;
        localDir /= dirLength; // Normalize
        
        // Step along the path in half-block increments
        const float stepSize = 0.5f; 
        // Example: a 2.3-unit segment gives 5 steps, i from 0 to 5, with t clamped to 2.3 on the
        // last step.
        int maxSteps = (int)(dirLength / stepSize) + 1;
        
        for (int i = 0; i <= maxSteps; i++)
        {
            float t = i * stepSize;
            if (t > dirLength) t = dirLength;
            
            var checkPoint = localStart + localDir * t;
            
            // Check 3x3x3 area around this point
            int bx = (int)MathF.Floor(checkPoint.X);
            int by = (int)MathF.Floor(checkPoint.Y);
            int bz = (int)MathF.Floor(checkPoint.Z);
            
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                var checkBlock = new Point3(bx + dx, by + dy, bz + dz);
                var block = ship.GetBlockAt(checkBlock);
                
                // The first solid block found in dx, dy, dz order wins, not necessarily the one
                // nearest the path.
                if (!block.IsAir)
                {
                    hitBlock = checkBlock;
                    // The reported point is the sample on the path, not the block surface, mapped
                    // back to world space.
                    hitPoint = Vector3.Transform(checkPoint, ship.WorldMatrix);
                    return true;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Apply damage to a block on the ship.
    /// </summary>
    public void ApplyDamage(Ship ship, Point3 blockPos, float damage)
    {
        var block = ship.GetBlockAt(blockPos);
        // Air and unknown block types take no damage.
        if (block.IsAir)
            return;

        // Get block type from database
        var blockType = BlockDatabase.GetBlockType(block.TypeId);
        if (blockType == null)
            return;

        // Reduce block health
        int currentHealth = block.Health;
        // Damage rounds up, so 0.2 still removes 1 health and 25.1 removes 26.
        int damageInt = (int)MathF.Ceiling(damage);
        int newHealth = Math.Max(0, currentHealth - damageInt);

        // Health is clamped at zero before this test, so any hit that reaches zero turns the block
        // into air.
        if (newHealth <= 0)
        {
            // Block destroyed
            ship.SetBlockAt(blockPos, Block.Air);
        }
        else
        {
            // Store the reduced health
            block.Health = (byte)newHealth;
            ship.SetBlockAt(blockPos, block);
        }
    }

    /// <summary>
    /// Clear all projectiles.
    /// </summary>
    public void Clear()
    {
        // Only the bolts are cleared; target ships and the AI ship mapping are kept.
        _projectiles.Clear();
    }
}
