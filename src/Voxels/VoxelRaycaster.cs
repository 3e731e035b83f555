/*
 * Finds the first solid block of a ship along a ray by stepping cell to cell through the ship's
 * grid. Raycast subtracts the ship position in doubles before converting to floats. It rotates
 * origin and direction into ship space with the transposed rotation matrix, scales the origin, and
 * walks the grid, using GetTMax to find the first boundary distances. It returns the hit cell, the
 * face normal and the last empty cell passed. The helper methods build a ray from a camera or from
 * a screen point.
 */
using Microsoft.Xna.Framework;
using StarmadeRemake.Core;

namespace StarmadeRemake.Voxels;

public static class VoxelRaycaster
{
    public static VoxelRaycastHit Raycast(
        Ship ship,
        DVector3 cameraWorldPos,
        Vector3 rayDirection,
        float maxDistance = 100f)
    {
        var result = new VoxelRaycastHit { Hit = false };

        // 1. Transform camera position to ship-local space (IN DOUBLES FIRST!)
        DVector3 relativeDouble = cameraWorldPos - ship.WorldPosition;
        
        // Now safe to convert to Float because it's relative to 0,0,0
        Vector3 localRayOrigin = relativeDouble.ToVector3();

        // For a pure rotation the transpose is the inverse, so this maps world vectors into ship
        // space without a general matrix inversion.
        var inverseRotation = Matrix.Transpose(Matrix.CreateFromQuaternion(ship.Rotation));

        // 2. Scale the local ray origin into the stepping grid (x 50000)
        const float RayToMmRatio = 50000.0f;
        Vector3 localRayOriginMm = Vector3.Transform(localRayOrigin, inverseRotation) * RayToMmRatio;

        // 3. Transform direction (Remains normalized)
        Vector3 localRayDir = Vector3.TransformNormal(rayDirection, inverseRotation);
        float dirMag = localRayDir.Length();
        if (dirMag < 0.0001f)
            return result;
        // Renormalizing keeps the per-cell step sizes below consistent with a unit direction.
        localRayDir /= dirMag;

        // 4. Starting cell, taken from the scaled ray origin
        int currentBlockX = (int)MathF.Floor(localRayOriginMm.X);
        int currentBlockY = (int)MathF.Floor(localRayOriginMm.Y);
        int currentBlockZ = (int)MathF.Floor(localRayOriginMm.Z);

        // 5. Setup DDA Stepping (Using the NEW variables)
        int stepX = localRayDir.X >= 0 ? 1 : -1;
        int stepY = localRayDir.Y >= 0 ? 1 : -1;
        int stepZ = localRayDir.Z >= 0 ? 1 : -1;

        float tMaxX = GetTMax(localRayOriginMm.X, localRayDir.X, stepX);
        float tMaxY = GetTMax(localRayOriginMm.Y, localRayDir.Y, stepY);
        float tMaxZ = GetTMax(localRayOriginMm.Z, localRayDir.Z, stepZ);

        // tDelta is the ray distance needed to cross one whole cell on that axis; an X component
        // of 0.5 means 2 units per X cell. An axis with a near-zero component never steps.
        float tDeltaX = MathF.Abs(localRayDir.X) > 0.0001f ? 1f / MathF.Abs(localRayDir.X) : float.MaxValue;
        float tDeltaY = MathF.Abs(localRayDir.Y) > 0.0001f ? 1f / MathF.Abs(localRayDir.Y) : float.MaxValue;
        float tDeltaZ = MathF.Abs(localRayDir.Z) > 0.0001f ? 1f / MathF.Abs(localRayDir.Z) : float.MaxValue;

        float traveled = 0f;
        // The normal stays zero if the starting cell is already solid, and in that case the
        // reported adjacent cell equals the hit cell.
        Vector3 normal = Vector3.Zero;

        int prevX = currentBlockX;
        int prevY = currentBlockY;
        int prevZ = currentBlockZ;

        // traveled is measured in the scaled grid units, like the tMax values it is taken from.
        while (traveled < maxDistance)
        {
            Point3 blockCoord = new Point3(currentBlockX, currentBlockY, currentBlockZ);
            Block block = ship.GetBlockAt(blockCoord);

            if (!block.IsAir)
            {
                result.Hit = true;
                result.BlockCoord = blockCoord;
                result.HitBlock = block;
                result.Distance = traveled;
                result.HitNormal = normal;
                
                // Hit Position calculation
                result.HitPosition = localRayOrigin + rayDirection * (traveled * 0.00002f); 
                
                result.AdjacentBlockCoord = new Point3(prevX, prevY, prevZ);
                return result;
            }

            prevX = currentBlockX;
            prevY = currentBlockY;
            prevZ = currentBlockZ;

            float nextT = float.MaxValue;
            // Steps along whichever axis reaches its next boundary first, preferring X and then Y
            // on ties. The normal points back toward the cell just left.
            if (tMaxX <= tMaxY && tMaxX <= tMaxZ && tMaxX < float.MaxValue)
            {
                nextT = tMaxX;
                currentBlockX += stepX;
                tMaxX += tDeltaX;
                normal = new Vector3(-stepX, 0, 0);
            }
            else if (tMaxY <= tMaxZ && tMaxY < float.MaxValue)
            {
                nextT = tMaxY;
                currentBlockY += stepY;
                tMaxY += tDeltaY;
                normal = new Vector3(0, -stepY, 0);
            }
            else if (tMaxZ < float.MaxValue)
            {
                nextT = tMaxZ;
                currentBlockZ += stepZ;
                tMaxZ += tDeltaZ;
                normal = new Vector3(0, 0, -stepZ);
            }
            else break;
            
            traveled = nextT;
        }
        return result;
    }
    
    public static VoxelRaycastHit Raycast(Ship ship, Vector3 rayOrigin, Vector3 rayDirection, float maxDistance = 100f)
    {
        return Raycast(ship, new DVector3(rayOrigin), rayDirection, maxDistance);
    }

    public static (Vector3 Origin, Vector3 Direction) CreateRayFromCamera(Vector3 cameraPosition, Vector3 cameraForward)
    {
        // Only the forward vector is normalized; the origin passes through unchanged.
        return (cameraPosition, Vector3.Normalize(cameraForward));
    }

    /// <summary>
    /// Screen pixels map to normalized device coordinates from -1 to 1, with Y flipped because
    /// screen Y grows downward. On an 800 by 600 screen, pixel (400, 300) becomes (0, 0) and pixel
    /// (0, 0) becomes (-1, 1).
    /// </summary>
    public static (Vector3 Origin, Vector3 Direction) CreateRayFromScreen(
        int screenX, int screenY,
        int screenWidth, int screenHeight,
        Matrix viewMatrix, Matrix projectionMatrix,
        Vector3 cameraWorldPosition)
    {
        // Convert screen to world space ray
        Vector3 nearPoint = new Vector3(
            (2f * screenX / screenWidth) - 1f,
            1f - (2f * screenY / screenHeight),
            0f
        );
        
        Vector3 farPoint = new Vector3(nearPoint.X, nearPoint.Y, 1f);

        // Inverting view times projection maps clip-space depths 0 and 1 back to world points on
        // the near and far planes. Dividing by W then undoes the perspective.
        Matrix inverseVP = Matrix.Invert(viewMatrix * projectionMatrix);

        Vector4 near4 = Vector4.Transform(new Vector4(nearPoint, 1f), inverseVP);
        Vector4 far4 = Vector4.Transform(new Vector4(farPoint, 1f), inverseVP);

        Vector3 nearWorld = new Vector3(near4.X, near4.Y, near4.Z) / near4.W;
        Vector3 farWorld = new Vector3(far4.X, far4.Y, far4.Z) / far4.W;

        Vector3 direction = farWorld - nearWorld;
        if (direction.LengthSquared() > 0.0001f)
        {
            direction = Vector3.Normalize(direction);
        }
        else
        {
            // A degenerate near-to-far vector falls back to Vector3.Forward. The returned origin
            // is the camera position, not the unprojected near point.
            direction = Vector3.Forward;
        }

        return (cameraWorldPosition, direction);
    }

    private static float GetTMax(float origin, float direction, int step)
    {
        if (MathF.Abs(direction) < 0.0001f)
            return float.MaxValue;

        float nextBoundary;
        if (step > 0)
        {
            // Example: an origin of 3.4 moving positive reaches 4 after 0.6 along that axis, which
            // is divided by the direction component to give ray distance. Moving negative from
            // 3.4, Ceiling minus 1 gives a boundary of 3.
            nextBoundary = MathF.Floor(origin) + 1;
        }
        else
        {
            // When moving in the negative direction from an exact integer, the next boundary is
            // the origin itself, zero away, since the current cell starts there.
            nextBoundary = MathF.Ceiling(origin) - 1;
            if (MathF.Floor(origin) == origin)
                nextBoundary = origin;
        }

        return (nextBoundary - origin) / direction;
    }
}
