using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.Combat;

/// <summary>
/// Represents a turret block instance with rotation state.
/// </summary>
public class Turret
{
    /// <summary>
    /// Block position of this turret on the ship.
    /// </summary>
    public Point3 BlockPosition { get; }

    /// <summary>
    /// Which face of the ship the turret is mounted on.
    /// </summary>
    public BlockFacing Facing { get; }

    /// <summary>
    /// Current yaw angle in radians (Y-axis rotation for Barrel).
    /// </summary>
    public float CurrentYaw { get; set; }

    /// <summary>
    /// Current pitch angle in radians (X-axis rotation for Base).
    /// </summary>
    public float CurrentPitch { get; set; }

    /// <summary>
    /// Target yaw angle to aim towards.
    /// </summary>
    public float TargetYaw { get; set; }

    /// <summary>
    /// Target pitch angle to aim towards.
    /// </summary>
    public float TargetPitch { get; set; }

    /// <summary>
    /// Current target world position (null if no target).
    /// </summary>
    public Vector3? TargetPosition { get; set; }

    /// <summary>
    /// Reference to target ship (for calculating lead/prediction).
    /// </summary>
    public Ship? TargetShip { get; set; }

    /// <summary>
    /// Time until next shot is ready.
    /// </summary>
    public float FireCooldown { get; set; }

    /// <summary>
    /// Whether the turret should auto-target nearest enemy.
    /// </summary>
    public bool AutoTarget { get; set; } = true;

    // --- Configuration ---

    /// <summary>
    /// Fire animation duration in seconds.
    /// </summary>
    public float FireAnimationDuration { get; set; } = 0.2f;

    /// <summary>
    /// Rotation speed in radians per second.
    /// </summary>
    public float RotationSpeed { get; set; } = MathHelper.Pi;

    /// <summary>
    /// Maximum pitch angle (upward) in radians.
    /// </summary>
    public float MaxPitch { get; set; } = MathHelper.PiOver4;

    /// <summary>
    /// Minimum pitch angle (downward) in radians.
    /// </summary>
    public float MinPitch { get; set; } = -MathHelper.PiOver4 / 2;

    /// <summary>
    /// Maximum yaw angle (side to side) in radians.  
    /// </summary>
    public float MaxYaw { get; set; } = MathHelper.Pi * 0.75f;

    /// <summary>
    /// Fire rate in rounds per second.
    /// </summary>
    public float FireRate { get; set; } = 2f;

    /// <summary>
    /// Damage per bolt.
    /// </summary>
    public float Damage { get; set; } = 25f;

    /// <summary>
    /// Projectile speed in world units per second.
    /// </summary>
    public float ProjectileSpeed { get; set; } = 0.15f;

    /// <summary>
    /// Maximum range in world units.
    /// </summary>
    public float Range { get; set; } = WorldConstants.MetersToWorld(10000f);

    /// <summary>
    /// Projectile color.
    /// </summary>
    public Color ProjectileColor { get; set; } = new Color(255, 50, 50); // Red

    /// <summary>
    /// Whether the turret has just fired (cleared shortly after the shot).
    /// </summary>
    public bool IsFiring { get; set; }

    /// <summary>
    /// Whether currently playing fire animation.
    /// </summary>
    public bool IsPlayingFireAnimation { get; set; }

    /// <summary>
    /// Current fire animation time.
    /// </summary>
    public float FireAnimationTime { get; set; }

    public Turret(Point3 blockPosition, BlockFacing facing = BlockFacing.Forward)
    {
        BlockPosition = blockPosition;
        Facing = facing;
        CurrentYaw = 0f;
        CurrentPitch = 0f;
        TargetYaw = 0f;
        TargetPitch = 0f;
        FireCooldown = 0f;
    }

    /// <summary>
    /// Get the world position of all barrel tips (Barrel bones from model).
    /// Returns all Barrel bone positions transformed to world space.
    /// </summary>
    public List<Vector3> GetBarrelWorldPositions(Ship ship, Model? model, Matrix modelWorldMatrix)
    {
        // Positions come from the model's Barrel bones when there are any, otherwise from the
        // block centre.
        var positions = new List<Vector3>();
        
        if (model == null)
            return positions;

        // Find Yaw and Pitch bones and apply our current rotations
        ModelBone? yawBone = null;
        ModelBone? pitchBone = null;
        // Bone transforms are shared by everything that uses this model, so the original
        // transforms are saved here and restored before the method returns.
        Matrix yawOriginal = Matrix.Identity;
        Matrix pitchOriginal = Matrix.Identity;
        
        foreach (var bone in model.Bones)
        {
            if (bone.Name.Equals("Yaw", StringComparison.OrdinalIgnoreCase))
            {
                yawBone = bone;
                yawOriginal = bone.Transform; // Save original
            }
            else if (bone.Name.Equals("Pitch", StringComparison.OrdinalIgnoreCase))
            {
                pitchBone = bone;
                pitchOriginal = bone.Transform; // Save original
            }
        }
        
        // Apply rotations
        if (yawBone != null)
        {
            var yawMatrix = Matrix.CreateRotationY(CurrentYaw);
            // The rotation is applied before the bone's rest transform, so it turns about the
            // bone's own axis.
            yawBone.Transform = yawMatrix * yawOriginal;
        }
        
        if (pitchBone != null)
        {
            // Pitch is negated, so positive CurrentPitch raises the barrel under this model's
            // X-axis convention.
            var pitchMatrix = Matrix.CreateRotationX(-CurrentPitch);
            pitchBone.Transform = pitchMatrix * pitchOriginal;
        }
        
        // Get our modified absolute transforms
        var modifiedTransforms = new Matrix[model.Bones.Count];
        // Absolute transforms are taken while the aim rotations are applied, so barrel tips follow
        // the current yaw and pitch.
        model.CopyAbsoluteBoneTransformsTo(modifiedTransforms);
        
        // Find Barrel bones and transform with ROTATIONS applied
        foreach (var bone in model.Bones)
        {
            // Only bones named with the Barrel. prefix count; each one adds one muzzle position.
            if (bone.Name.StartsWith("Barrel.", StringComparison.OrdinalIgnoreCase))
            {
                // Use modified absolute transform (includes rotations)
                var boneTransform = modifiedTransforms[bone.Index];
                
                // Extract translation (bone position)
                // The bone transforms include the Ship's internal offset (e.g. -1.0m Z), which we want
                var localPos = Vector3.Transform(boneTransform.Translation, modelWorldMatrix);
                
                // modelWorldMatrix is expected to already include the ship's world transform,
                // since the ship matrix is not applied here.
                positions.Add(localPos);
            }
        }
        
        // Restore original transforms
        if (yawBone != null) yawBone.Transform = yawOriginal;
        // Restored before any early use elsewhere, so the shared model is left in its rest pose
        // for drawing.
        if (pitchBone != null) pitchBone.Transform = pitchOriginal;
        
        // Fallback: If no Barrel bone found, use block position
        if (positions.Count == 0)
        {
            var blockCenter = new Vector3(
                BlockPosition.X + 0.5f,
                BlockPosition.Y + 0.5f,
                BlockPosition.Z + 0.5f);
            // Used only when the model has no Barrel bones: one muzzle at the centre of the block
            // in world space.
            positions.Add(Vector3.Transform(blockCenter, ship.WorldMatrix));
        }

        return positions;
    }
    
    /// <summary>
    /// Get the world position of the barrel tip (for rendering projectile origin).
    /// </summary>
    public Vector3 GetBarrelWorldPosition(Ship ship)
    {
        // This is the block centre, not a bone position, so it can differ from the tips returned
        // by GetBarrelWorldPositions.
        var localPos = new Vector3(
            BlockPosition.X + 0.5f,
            BlockPosition.Y + 0.5f,
            BlockPosition.Z + 0.5f);
            
        // Assume caller handles model matrix adjustment if needed
        return Vector3.Transform(localPos, ship.WorldMatrix);
    }

    /// <summary>
    /// Get the fire direction based on current aim.
    /// </summary>
    public Vector3 GetFireDirection(Ship ship)
    {
        // Calculate direction in turret local space
        // Yaw rotates around Y-axis, Pitch rotates around X-axis
        
        float cosYaw = MathF.Cos(CurrentYaw);
        // Yaw 0 and pitch 0 give +Z; positive yaw turns toward +X and positive pitch toward +Y.
        float sinYaw = MathF.Sin(CurrentYaw);
        float cosPitch = MathF.Cos(CurrentPitch);
        float sinPitch = MathF.Sin(CurrentPitch);
        
        // Create local direction (base forward is +Z)
        Vector3 localDir = new Vector3(
            sinYaw * cosPitch,
            sinPitch,
            cosYaw * cosPitch
        );
        
        // Transform to world space
        // We need only rotation from ship, as localDir is already in ship-aligned orientation relative to aim
        // Create rotation matrix from ship rotation
        Matrix shipRotMatrix = Matrix.CreateFromQuaternion(ship.Rotation);
        
        // TransformNormal only applies rotation/scale, not translation
        Vector3 worldDir = Vector3.TransformNormal(localDir, shipRotMatrix);
        
        // Normalize to be safe
        if (worldDir.LengthSquared() > 0.001f)
        {
            // Only ship rotation is applied, so Facing has no effect on the fire direction.
            worldDir.Normalize();
        }
        else
        {
            // Reached only if the rotation maps the unit vector to almost nothing, as with a
            // degenerate quaternion.
            worldDir = Vector3.UnitZ; // Fallback
        }
        
        return worldDir;
    }

    /// <summary>
    /// Update turret rotation toward target.
    /// </summary>
    public void UpdateRotation(float deltaTime)
    {
        // Handle Yaw rotation
        float maxYawStep = RotationSpeed * deltaTime;
        
        // Clamp target yaw to valid range
        float clampedTargetYaw = MathHelper.Clamp(TargetYaw, -MaxYaw, MaxYaw);
        
        // No wrap-around is needed because both values stay within plus or minus MaxYaw, which is
        // less than pi.
        float yawDiff = clampedTargetYaw - CurrentYaw;
        // No wrap-around since we're limiting to ±135°, simple interpolation works
        if (MathF.Abs(yawDiff) > maxYawStep)
        {
            // Example: at pi rad/s and a 1/60 s frame the turret turns at most about 0.052 rad per
            // frame.
            CurrentYaw += MathF.Sign(yawDiff) * maxYawStep;
        }
        else
        {
            CurrentYaw = clampedTargetYaw;
        }
        
        // Clamp yaw to valid range (hard stop at limits)
        CurrentYaw = MathHelper.Clamp(CurrentYaw, -MaxYaw, MaxYaw);

        // Handle Pitch rotation (standard rotation, no wrap-around)
        float maxPitchStep = RotationSpeed * deltaTime;
        
        // Clamp target pitch to valid range
        float clampedTargetPitch = MathHelper.Clamp(TargetPitch, MinPitch, MaxPitch);
        
        // Pitch steps at the same rate as yaw, limited separately, so a diagonal move can finish
        // on one axis before the other.
        float pitchDiff = clampedTargetPitch - CurrentPitch;
        if (MathF.Abs(pitchDiff) > maxPitchStep)
        {
            CurrentPitch += MathF.Sign(pitchDiff) * maxPitchStep;
        }
        else
        {
            CurrentPitch = clampedTargetPitch;
        }
        
        // Clamp pitch to valid range (hard stop at limits)
        CurrentPitch = MathHelper.Clamp(CurrentPitch, MinPitch, MaxPitch);
    }

    /// <summary>
    /// Calculate yaw and pitch to aim at a world position.
    /// </summary>
    public void AimAt(Vector3 targetWorldPos, Ship ship)
    {
        // TargetPosition is recorded even when the target is too close to change the aim angles.
        TargetPosition = targetWorldPos;

        // Get turret position in world
        var turretWorldPos = Vector3.Transform(
            new Vector3(BlockPosition.X + 0.5f, BlockPosition.Y + 0.5f, BlockPosition.Z + 0.5f),
            ship.WorldMatrix);

        // Direction from turret to target (world space)
        var worldDir = targetWorldPos - turretWorldPos;
        
        // Targets within about 1e-6 units (10 cm) of the block centre leave the previous aim
        // unchanged.
        if (worldDir.LengthSquared() < 1e-12f)
            return;

        worldDir.Normalize();

        // Transform direction to ship's local space
        var invShipRot = Matrix.Transpose(Matrix.CreateFromQuaternion(ship.Rotation));
        // For a rotation matrix the transpose is its inverse, so this turns the world direction
        // into ship-local space.
        var localDir = Vector3.TransformNormal(worldDir, invShipRot);

        // Calculate angles in ship-local space
        // Yaw: rotation around Y axis (left/right)
        TargetYaw = MathF.Atan2(localDir.X, localDir.Z);
        // Out-of-arc targets are clamped to the nearest limit, so the turret still swings to the
        // edge of its arc.
        TargetYaw = MathHelper.Clamp(TargetYaw, -MaxYaw, MaxYaw);

        // Pitch: rotation around local X axis (up/down)
        float horizontalDist = MathF.Sqrt(localDir.X * localDir.X + localDir.Z * localDir.Z);
        // Pitch is measured from the local XZ plane; straight up gives pi/2 and is then clamped to
        // MaxPitch.
        TargetPitch = MathF.Atan2(localDir.Y, horizontalDist);
        TargetPitch = MathHelper.Clamp(TargetPitch, MinPitch, MaxPitch);
    }

    /// <summary>
    /// Check if a world position is within the turret's aiming arc.
    /// </summary>
    public bool IsTargetInArc(Vector3 targetWorldPos, Ship ship)
    {
        // Get turret position in world
        var turretWorldPos = GetBarrelWorldPosition(ship);

        // Direction from turret to target (world space)
        var worldDir = targetWorldPos - turretWorldPos;
        
        // A target at the turret's own position counts as in arc.
        if (worldDir.LengthSquared() < 0.001f)
            return true;

        worldDir.Normalize();

        // Transform direction to ship's local space
        var invShipRot = Matrix.Invert(Matrix.CreateFromQuaternion(ship.Rotation));
        var localDir = Vector3.TransformNormal(worldDir, invShipRot);

        // Calculate angles in ship-local space
        float targetYaw = MathF.Atan2(localDir.X, localDir.Z);
        float horizontalDist = MathF.Sqrt(localDir.X * localDir.X + localDir.Z * localDir.Z);
        float targetPitch = MathF.Atan2(localDir.Y, horizontalDist);

        // Check if angles are within our movement limits
        return targetYaw >= -MaxYaw && targetYaw <= MaxYaw &&
               targetPitch >= MinPitch && targetPitch <= MaxPitch;
    }

    /// <summary>
    /// Check if turret can fire (cooldown ready).
    /// </summary>
    public bool CanFire()
    {
        // Cooldown can go below zero between shots; any value at or below zero counts as ready.
        return FireCooldown <= 0f;
    }

    /// <summary>
    /// Check if turret is aimed at target (within small threshold).
    /// </summary>
    public bool IsAimedAtTarget(float tolerance = 0.1f)
    {
        // Yaw difference is wrapped into plus or minus pi before the comparison; pitch needs no
        // wrapping.
        float yawDiff = MathF.Abs(MathHelper.WrapAngle(TargetYaw - CurrentYaw));
        float pitchDiff = MathF.Abs(TargetPitch - CurrentPitch);
        return yawDiff < tolerance && pitchDiff < tolerance;
    }

    /// <summary>
    /// Trigger a shot: starts the cooldown and the fire animation.
    /// </summary>
    public void Fire()
    {
        // Example: at FireRate 2 the cooldown is 0.5 s; a FireRate of zero gives an infinite
        // cooldown.
        FireCooldown = 1f / FireRate;
        IsFiring = true;
        
        // Trigger fire animation
        IsPlayingFireAnimation = true;
        // Refiring restarts the animation from the beginning even if it is still playing.
        FireAnimationTime = 0f;
    }

    /// <summary>
    /// Update fire cooldown timer and animation.
    /// </summary>
    public void UpdateCooldown(float deltaTime)
    {
        if (FireCooldown > 0f)
        {
            // Not clamped at zero, so the overshoot is kept until Fire resets it.
            FireCooldown -= deltaTime;
        }
        
        // Update fire animation
        if (IsPlayingFireAnimation)
        {
            FireAnimationTime += deltaTime;
            if (FireAnimationTime >= FireAnimationDuration)
            {
                // When the duration is reached the time is reset to zero, ready for the next shot.
                IsPlayingFireAnimation = false;
                FireAnimationTime = 0f;
            }
        }

        // Clear firing flag after a brief moment
        if (IsFiring && FireCooldown < (1f / FireRate) - 0.05f)
        {
            IsFiring = false;
        }
    }
}
