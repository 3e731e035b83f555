/*
 * Stores a ship as a sparse voxel grid: a dictionary of fixed-size chunks keyed by chunk
 * coordinate, with a single lock guarding it. Block reads and writes split a block coordinate into
 * chunk and local parts with floor division. Writes flag neighbouring chunk meshes, the turret
 * list and the cached stats as dirty, so these are rebuilt lazily later. Sphere collision and
 * raycasting move the query into block-unit ship space: they subtract the double-precision
 * position, apply the inverse rotation and divide by RenderScale. Reference-body methods keep an
 * offset and rotation relative to a celestial body, so a landed ship can be carried along by the
 * body's spin. Serialize and Deserialize exchange a sparse per-chunk block list through
 * LiteNetLib.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LiteNetLib.Utils;
using StarmadeRemake.Combat;
using StarmadeRemake.Interaction;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Voxels;

// ============================================================================
// FILE: Ship.cs
// 声明: Ship
// ============================================================================
public class Ship
{
    /// <summary>
    /// Only chunks that were written to or explicitly created are present, and a chunk may hold
    /// only air until RemoveEmptyChunks drops it; every method here reads or writes this dictionary
    /// under _chunkLock.
    /// </summary>
    public Dictionary<Point3, ShipChunk> Chunks { get; } = new();
    /// <summary>
    /// C# lock is reentrant on the same thread, so SetBlockAt and Deserialize can call
    /// GetChunkOrCreate and GetChunk while already holding it.
    /// </summary>
    private readonly object _chunkLock = new();
    public BlockStateManager BlockStates { get; } = new();
    public DVector3 WorldPosition { get; set; } = DVector3.Zero;
    /// <summary>
    /// A float view of WorldPosition; setting it replaces WorldPosition with a widened copy of the
    /// given vector.
    /// </summary>
    public Vector3 Position { get => WorldPosition.ToVector3(); set => WorldPosition = new DVector3(value); }
    public Quaternion Rotation { get; set; } = Quaternion.Identity;
    
    public CelestialBody? ReferenceCelestialBody { get; private set; } = null;
    public bool IsLandedOnBody { get; private set; } = false;
    public DVector3 LocalPositionRelativeToBody { get; private set; } = DVector3.Zero;
    public Quaternion LocalRotationRelativeToBody { get; private set; } = Quaternion.Identity;

    /// <summary>
    /// The translation is taken relative to the camera so that the matrix holds small values even
    /// when both positions are far from the origin.
    /// </summary>
    public Matrix GetWorldMatrix(DVector3 cameraPosition)
    {
        var relativePos = WorldPosition.ToRelativeVector3(cameraPosition);
        
        // With XNA row vectors the order applies scale first, then rotation, then translation, so
        // block units become world units before being rotated.
        return Matrix.CreateScale(ShipRenderer.RenderScale) * 
               Matrix.CreateFromQuaternion(Rotation) * 
               Matrix.CreateTranslation(relativePos);
    }
    
    /// <summary>
    /// The same transform as GetWorldMatrix but with the absolute float Position; WorldToBlockCoord
    /// and BlockCoordToWorld build on it.
    /// </summary>
    public Matrix WorldMatrix =>
        Matrix.CreateScale(ShipRenderer.RenderScale) * 
        Matrix.CreateFromQuaternion(Rotation) * 
        Matrix.CreateTranslation(Position);
    public TurretController? TurretController { get; private set; }
    /// <summary>
    /// Both flags start true so that the first turret rebuild or stats request does the work.
    /// </summary>
    private bool _turretsDirty = true;
    private bool _statsDirty = true;
    private ShipStats? _cachedStats;
    /// <summary>
    /// Records the body's RotationAngle at the last SetReferenceBody or
    /// SyncWorldPositionFromReference, and is reset to zero by ClearReferenceBody.
    /// </summary>
    private float _lastBodyRotationAngle = 0f;
    
    /// <summary>
    /// A coordinate in a chunk that does not exist reads as Block.Air; reading never creates a
    /// chunk.
    /// </summary>
    public Block GetBlockAt(Point3 blockCoord)
    {
        var (chunkCoord, localCoord) = BlockToChunkCoord(blockCoord);
        lock (_chunkLock)
        {
            if (Chunks.TryGetValue(chunkCoord, out var chunk))
                return chunk.GetBlock(localCoord);
        }
        return Block.Air;
    }
    
    public Block GetBlockAt(int x, int y, int z) => GetBlockAt(new Point3(x, y, z));
    
    /// <summary>
    /// Creates the chunk when it is missing, even when the block written is air.
    /// </summary>
    public void SetBlockAt(Point3 blockCoord, Block block)
    {
        var (chunkCoord, localCoord) = BlockToChunkCoord(blockCoord);
        lock (_chunkLock)
        {
            var chunk = GetChunkOrCreate(chunkCoord);
            chunk.SetBlock(localCoord, block);
            
            // The turret and stats flags are set for every write, whatever block type is placed or
            // removed.
            MarkAdjacentChunksDirtyIfNeeded(localCoord, chunkCoord);
            _turretsDirty = true;
            _statsDirty = true;
        }
    }
    
    public void SetBlockAt(int x, int y, int z, Block block) => SetBlockAt(new Point3(x, y, z), block);
    
    public ShipChunk GetChunkOrCreate(Point3 chunkCoord)
    {
        lock (_chunkLock)
        {
            if (!Chunks.TryGetValue(chunkCoord, out var chunk))
            {
                chunk = new ShipChunk(chunkCoord);
                Chunks[chunkCoord] = chunk;
            }
            return chunk;
        }
    }
    
    public ShipChunk? GetChunk(Point3 chunkCoord)
    {
        lock (_chunkLock)
        {
            return Chunks.TryGetValue(chunkCoord, out var chunk) ? chunk : null;
        }
    }
    
    /// <summary>
    /// A block on a chunk face can change which faces of the neighbouring chunk are visible, so
    /// that neighbour is flagged for a mesh rebuild; only neighbours that already exist are
    /// touched, because GetChunk never creates one.
    /// </summary>
    private void MarkAdjacentChunksDirtyIfNeeded(Point3 localCoord, Point3 chunkCoord)
    {
        if (localCoord.X == 0) GetChunk(chunkCoord + new Point3(-1, 0, 0))?.MarkDirty();
        if (localCoord.X == ShipChunk.Size - 1) GetChunk(chunkCoord + new Point3(1, 0, 0))?.MarkDirty();
        if (localCoord.Y == 0) GetChunk(chunkCoord + new Point3(0, -1, 0))?.MarkDirty();
        if (localCoord.Y == ShipChunk.Size - 1) GetChunk(chunkCoord + new Point3(0, 1, 0))?.MarkDirty();
        if (localCoord.Z == 0) GetChunk(chunkCoord + new Point3(0, 0, -1))?.MarkDirty();
        if (localCoord.Z == ShipChunk.Size - 1) GetChunk(chunkCoord + new Point3(0, 0, 1))?.MarkDirty();
    }

    /// <summary>
    /// Keys are collected into a list before removal, because removing entries from a Dictionary
    /// while enumerating it throws; each mesh is disposed before its chunk is dropped.
    /// </summary>
    public void RemoveEmptyChunks()
    {
        lock (_chunkLock)
        {
            var emptyChunks = Chunks.Where(kvp => kvp.Value.IsEmpty).Select(kvp => kvp.Key).ToList();
            foreach (var coord in emptyChunks)
            {
                Chunks[coord].DisposeMesh();
                Chunks.Remove(coord);
            }
        }
    }

    /// <summary>
    /// Returns null when the chunk does not exist; otherwise returns a fresh Size³ array, so the
    /// caller can read it after the lock is released.
    /// </summary>
    internal Block[,,] CopyChunkBlocks(Point3 chunkCoord)
    {
        lock (_chunkLock)
        {
            if (Chunks.TryGetValue(chunkCoord, out var chunk))
            {
                var copy = new Block[ShipChunk.Size, ShipChunk.Size, ShipChunk.Size];
                Array.Copy(chunk.Blocks, copy, chunk.Blocks.Length);
                return copy;
            }
        }
        return null;
    }

    /// <summary>
    /// The list is taken under the lock, so callers can iterate it while other threads add or
    /// remove chunks.
    /// </summary>
    public List<ShipChunk> GetChunksSnapshot()
    {
        lock (_chunkLock)
        {
            return Chunks.Values.ToList();
        }
    }
    
    /// <summary>
    /// For a chunk size of 16, block X = -1 gives chunk -1 and local 15, and X = 16 gives chunk 1
    /// and local 0; local components always lie in 0..Size-1.
    /// </summary>
    public static (Point3 ChunkCoord, Point3 LocalCoord) BlockToChunkCoord(Point3 blockCoord)
    {
        int cx = FloorDiv(blockCoord.X, ShipChunk.Size);
        int cy = FloorDiv(blockCoord.Y, ShipChunk.Size);
        int cz = FloorDiv(blockCoord.Z, ShipChunk.Size);
        
        int lx = Mod(blockCoord.X, ShipChunk.Size);
        int ly = Mod(blockCoord.Y, ShipChunk.Size);
        int lz = Mod(blockCoord.Z, ShipChunk.Size);
        
        return (new Point3(cx, cy, cz), new Point3(lx, ly, lz));
    }
    
    /// <summary>
    /// The inverse of BlockToChunkCoord: chunk -1 with local 15 gives back block -1 when Size is
    /// 16.
    /// </summary>
    public static Point3 ChunkToBlockCoord(Point3 chunkCoord, Point3 localCoord)
    {
        return new Point3(
            chunkCoord.X * ShipChunk.Size + localCoord.X,
            chunkCoord.Y * ShipChunk.Size + localCoord.Y,
            chunkCoord.Z * ShipChunk.Size + localCoord.Z
        );
    }
    
    /// <summary>
    /// Sums each chunk's own BlockCount while holding the lock.
    /// </summary>
    public int GetTotalBlockCount()
    {
        lock (_chunkLock)
        {
            return Chunks.Values.Sum(c => c.BlockCount);
        }
    }
    
    /// <summary>
    /// Scans every cell of every chunk while holding the lock. Max is exclusive (one past the last
    /// solid block). (Zero, Zero) comes back both when there are no chunks and when every chunk
    /// holds only air.
    /// </summary>
    public (Point3 Min, Point3 Max) GetBoundingBox()
    {
        lock (_chunkLock)
        {
            if (Chunks.Count == 0) return (Point3.Zero, Point3.Zero);
            
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            
            foreach (var chunk in Chunks.Values)
            {
                for (int x = 0; x < ShipChunk.Size; x++)
                for (int y = 0; y < ShipChunk.Size; y++)
                for (int z = 0; z < ShipChunk.Size; z++)
                {
                    var block = chunk.GetBlock(new Point3(x, y, z));
                    if (!block.IsAir)
                    {
                        int gx = chunk.ChunkCoord.X * ShipChunk.Size + x;
                        int gy = chunk.ChunkCoord.Y * ShipChunk.Size + y;
                        int gz = chunk.ChunkCoord.Z * ShipChunk.Size + z;
                        
                        minX = Math.Min(minX, gx); minY = Math.Min(minY, gy); minZ = Math.Min(minZ, gz);
                        maxX = Math.Max(maxX, gx); maxY = Math.Max(maxY, gy); maxZ = Math.Max(maxZ, gz);
                    }
                }
            }
            
            // minX still at int.MaxValue means no solid block was found in any chunk.
            if (minX == int.MaxValue) return (Point3.Zero, Point3.Zero);
            return (new Point3(minX, minY, minZ), new Point3(maxX + 1, maxY + 1, maxZ + 1));
        }
    }
    
    /// <summary>
    /// With Min (-2,0,0) and exclusive Max (3,1,1), the size is (5,1,1) blocks.
    /// </summary>
    public Vector3 GetSizeInBlocks()
    {
        var (min, max) = GetBoundingBox();
        return new Vector3(max.X - min.X, max.Y - min.Y, max.Z - min.Z);
    }
    
    public Vector3 GetSizeInWorld() => GetSizeInBlocks() * ShipRenderer.RenderScale;
    
    public float GetMaxDimension()
    {
        var size = GetSizeInWorld();
        return MathF.Max(size.X, MathF.Max(size.Y, size.Z));
    }
    
    /// <summary>
    /// Inverting WorldMatrix also divides out RenderScale, so the result is in block units; Floor
    /// rather than truncation keeps negative coordinates in the right cell.
    /// </summary>
    public Point3 WorldToBlockCoord(Vector3 worldPos)
    {
        var invWorld = Matrix.Invert(WorldMatrix);
        var localPos = Vector3.Transform(worldPos, invWorld);
        return new Point3((int)MathF.Floor(localPos.X), (int)MathF.Floor(localPos.Y), (int)MathF.Floor(localPos.Z));
    }
    
    public Vector3 BlockCoordToWorld(Point3 blockCoord)
    {
        // The 0.5 offset returns the centre of the block instead of its minimum corner.
        var localPos = new Vector3(blockCoord.X + 0.5f, blockCoord.Y + 0.5f, blockCoord.Z + 0.5f);
        return Vector3.Transform(localPos, WorldMatrix);
    }
    
    /// <summary>
    /// A point counts as inside only when the block containing it is not air.
    /// </summary>
    public bool ContainsPoint(Vector3 worldPos) => !GetBlockAt(WorldToBlockCoord(worldPos)).IsAir;

    // ============================================================================
    // 飞船碰撞检测 - 球形碰撞支持
    // ============================================================================
    
    /// <summary>
    /// 检测飞船与球体的碰撞（返回碰撞信息）
    /// </summary>
    public ShipCollisionResult? CheckSphereCollision(DVector3 sphereCenter, float sphereRadius)
    {
        // 转换到飞船本地空间
        var delta = sphereCenter - WorldPosition;
        
        // 计算飞船的边界半径（原点到包围盒最远角的距离）
        var (bbMin, bbMax) = GetBoundingBox();
        // The distance is measured from the ship origin rather than from the box centre, so each
        // axis takes whichever box face lies farther from zero, in block units.
        var farCorner = new Vector3(
            Math.Max(Math.Abs(bbMin.X), Math.Abs(bbMax.X)),
            Math.Max(Math.Abs(bbMin.Y), Math.Abs(bbMax.Y)),
            Math.Max(Math.Abs(bbMin.Z), Math.Abs(bbMax.Z)));
        // Converts that corner distance into world units for the rejection test.
        float shipRadius = farCorner.Length() * ShipRenderer.RenderScale;
        
        // 快速排除：如果距离超过飞船半径 + 球半径，则不可能碰撞
        if ((float)delta.Length() > shipRadius + sphereRadius + ShipRenderer.RenderScale * 2f)
        {
            // The rejection test above also adds two blocks of slack to the sum of the radii.
            return null;
        }
        
        // For a pure rotation the transpose is the inverse, which avoids a general matrix
        // inversion.
        Matrix shipRotMat = Matrix.CreateFromQuaternion(Rotation);
        Matrix invRotMat = Matrix.Transpose(shipRotMat);
        
        // 将球心转换到飞船本地空间
        var localCenter = Vector3.Transform(delta.ToVector3(), invRotMat);
        
        // 转换为方块坐标系统(距离除以方块大小)
        localCenter /= ShipRenderer.RenderScale;
        // From here on the query works in block units: one block is a unit cube from (x,y,z) to
        // (x+1,y+1,z+1).
        float localRadius = sphereRadius / ShipRenderer.RenderScale;
        
        // The block range covers the sphere's extent plus one extra block on each side.
        int minX = (int)MathF.Floor(localCenter.X - localRadius) - 1;
        int maxX = (int)MathF.Ceiling(localCenter.X + localRadius) + 1;
        int minY = (int)MathF.Floor(localCenter.Y - localRadius) - 1;
        int maxY = (int)MathF.Ceiling(localCenter.Y + localRadius) + 1;
        int minZ = (int)MathF.Floor(localCenter.Z - localRadius) - 1;
        int maxZ = (int)MathF.Ceiling(localCenter.Z + localRadius) + 1;
        
        // Only the deepest contact is kept, so the result reports a single block and normal even
        // when the sphere overlaps several blocks.
        float maxPenetration = 0f;
        Vector3 bestNormal = Vector3.Zero;
        Point3 hitBlock = Point3.Zero;
        bool hasCollision = false;
        
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    var blockPos = new Point3(x, y, z);
                    var block = GetBlockAt(blockPos);
                    if (block.IsAir) continue;
                    
                    Vector3 bMin = new Vector3(x, y, z);
                    Vector3 bMax = new Vector3(x + 1, y + 1, z + 1);
                    
                    // 球心到 AABB 的最近点
                    var closestPoint = new Vector3(
                        MathHelper.Clamp(localCenter.X, bMin.X, bMax.X),
                        MathHelper.Clamp(localCenter.Y, bMin.Y, bMax.Y),
                        MathHelper.Clamp(localCenter.Z, bMin.Z, bMax.Z)
                    );
                    
                    // The comparison is strict, so a sphere that only touches a block face does
                    // not count as a collision.
                    float distSq = Vector3.DistanceSquared(localCenter, closestPoint);
                    float radiusSq = localRadius * localRadius;
                    
                    if (distSq < radiusSq)
                    {
                        float dist = MathF.Sqrt(distSq);
                        float penetration = localRadius - dist;
                        
                        // Because the comparison is strict, equal depths keep the first block
                        // found in x, then y, then z order.
                        if (penetration > maxPenetration)
                        {
                            maxPenetration = penetration;
                            hitBlock = blockPos;
                            hasCollision = true;
                            
                            // 计算碰撞法线
                            if (dist > 0.001f)
                            {
                                // Outside the block, the normal points from the nearest point on
                                // the box toward the sphere centre.
                                bestNormal = (localCenter - closestPoint) / dist;
                            }
                            else
                            {
                                // 球心在方块内部，选择最近的面作为法线
                                var center = (bMin + bMax) * 0.5f;
                                // When the centre is inside the block, the normal points from the
                                // block centre toward the sphere centre.
                                var diff = localCenter - center;
                                if (diff.LengthSquared() > 0.001f)
                                {
                                    bestNormal = Vector3.Normalize(diff);
                                }
                                else
                                {
                                    // A sphere centred exactly on the block centre has no usable
                                    // direction, so Up is used.
                                    bestNormal = Vector3.Up;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        if (!hasCollision) return null;
        
        // 转换法线到世界空间
        var worldNormal = Vector3.TransformNormal(bestNormal, Matrix.CreateFromQuaternion(Rotation));
        // Falls back to Up if the rotated normal collapsed to near zero length.
        if (worldNormal.LengthSquared() > 0.0001f) worldNormal.Normalize();
        else worldNormal = Vector3.Up;
        
        // 转换回世界坐标系的穿透深度
        float worldPenetration = maxPenetration * ShipRenderer.RenderScale;
        
        // PushOutVector is the world-space shift along the normal that removes the deepest
        // overlap; depth is scaled back by RenderScale.
        return new ShipCollisionResult
        {
            HasCollision = true,
            HitBlockCoord = hitBlock,
            PenetrationDepth = worldPenetration,
            SurfaceNormal = worldNormal,
            PushOutVector = worldNormal * worldPenetration
        };
    }
    
    /// <summary>
    /// 点碰撞检测
    /// </summary>
    public ShipCollisionResult? CheckPointCollision(DVector3 worldPos)
    {
        // 小球形模拟点（0.001m 半径）
        return CheckSphereCollision(worldPos, 0.001f);
    }
    
    // ============================================================================
    // 炮塔相关方法
    // ============================================================================
    
    /// <summary>
    /// 初始化炮塔系统
    /// </summary>
    public void InitializeTurrets(ProjectileManager projectileManager)
    {
        // Until this runs, TurretController is null: UpdateTurretsIfDirty does nothing and
        // GetTurretAt returns null.
        TurretController = new TurretController(this, projectileManager);
        TurretController.RebuildTurretList();
        _turretsDirty = false;
    }
    
    /// <summary>
    /// 如果需要，重建炮塔列表
    /// </summary>
    public void UpdateTurretsIfDirty()
    {
        // The flag is cleared only when a rebuild actually ran, so changes made before the
        // controller existed stay pending.
        if (_turretsDirty && TurretController != null)
        {
            TurretController.RebuildTurretList();
            _turretsDirty = false;
        }
    }
    
    /// <summary>
    /// 获取方块坐标处的炮塔
    /// </summary>
    public Turret? GetTurretAt(Point3 blockPos)
    {
        return TurretController?.GetTurretAt(blockPos);
    }
    
    /// <summary>
    /// 标记炮塔列表需要更新
    /// </summary>
    public void MarkTurretsDirty()
    {
        _turretsDirty = true;
    }
    
    // ============================================================================
    // 飞船属性统计相关方法
    // ============================================================================
    
    /// <summary>
    /// 获取缓存的飞船属性统计
    /// </summary>
    public ShipStats GetCachedStats()
    {
        // Recomputes only after a block change, a deserialize or an explicit MarkStatsDirty;
        // otherwise the same instance is returned.
        if (_statsDirty || _cachedStats == null)
        {
            _cachedStats = ShipStats.ComputeFromShip(this);
            _statsDirty = false;
        }
        return _cachedStats;
    }
    
    /// <summary>
    /// 标记飞船属性统计需要更新
    /// </summary>
    public void MarkStatsDirty()
    {
        _statsDirty = true;
    }
    
    // ============================================================================
    // 飞船与天体的关系管理方法
    // ============================================================================

    /// <summary>
    /// 设置飞船参考的天体
    /// </summary>
    /// <param name="body">参考天体</param>
    /// <param name="isLanded">是否降落在天体表面</param>
    public void SetReferenceBody(CelestialBody? body, bool isLanded = false)
    {
        // A null body is treated as a request to drop the reference.
        if (body == null)
        {
            ClearReferenceBody();
            return;
        }
        
        // 计算相对位置（相对于天体中心）
        LocalPositionRelativeToBody = WorldPosition - body.WorldPosition;
        
        if (isLanded)
        {
            // 降落状态：计算相对旋转（相对于天体的旋转）
            // 天体当前旋转
            Matrix bodyRot = Matrix.CreateRotationY(body.RotationAngle) * Matrix.CreateRotationX(body.AxialTilt);
            Quaternion bodyQuat = Quaternion.CreateFromRotationMatrix(bodyRot);
            
            // 飞船相对于天体的局部旋转 = 逆天体旋转 * 飞船世界旋转
            LocalRotationRelativeToBody = Quaternion.Concatenate(Rotation, Quaternion.Inverse(bodyQuat));
            
            // 将局部位置转换到天体本地坐标系
            Matrix invBodyRot = Matrix.Transpose(bodyRot);
            // The offset is rotated into the body's frame with the transpose, so it stays fixed on
            // the surface as the body turns.
            var localPos = Vector3.Transform(LocalPositionRelativeToBody.ToVector3(), invBodyRot);
            LocalPositionRelativeToBody = new DVector3(localPos);
        }
        else
        {
            // 轨道状态：不锁定旋转，保持当前旋转
            LocalRotationRelativeToBody = Quaternion.Identity;
        }
        
        // Reference fields are assigned after the local values, so any earlier reference is
        // replaced wholesale.
        ReferenceCelestialBody = body;
        IsLandedOnBody = isLanded;
        _lastBodyRotationAngle = body.RotationAngle;
    }
    
    /// <summary>
    /// 清除飞船的天体参考
    /// </summary>
    public void ClearReferenceBody()
    {
        ReferenceCelestialBody = null;
        LocalPositionRelativeToBody = DVector3.Zero;
        LocalRotationRelativeToBody = Quaternion.Identity;
        IsLandedOnBody = false;
        _lastBodyRotationAngle = 0f;
    }
    
    /// <summary>
    /// 更新飞船的局部坐标（当飞船相对于天体移动时调用）
    /// </summary>
    public void UpdateLocalPositionFromWorld()
    {
        // Does nothing when no reference body is set.
        if (ReferenceCelestialBody == null) return;
        
        if (IsLandedOnBody)
        {
            // 降落状态：旋转到天体本地坐标系
            Matrix bodyRot = Matrix.CreateRotationY(ReferenceCelestialBody.RotationAngle) * 
                             Matrix.CreateRotationX(ReferenceCelestialBody.AxialTilt);
            Matrix invBodyRot = Matrix.Transpose(bodyRot);
            
            var worldOffset = WorldPosition - ReferenceCelestialBody.WorldPosition;
            // Recomputes the body-frame offset from the current world pose, the same way
            // SetReferenceBody does for a landed ship.
            var localPos = Vector3.Transform(worldOffset.ToVector3(), invBodyRot);
            LocalPositionRelativeToBody = new DVector3(localPos);
            
            // 更新相对旋转
            Quaternion bodyQuat = Quaternion.CreateFromRotationMatrix(bodyRot);
            // XNA Concatenate(a, b) applies a then b, so this is the ship rotation with the body
            // rotation undone; SyncWorldPositionFromReference reapplies the body rotation to
            // recover a world rotation.
            LocalRotationRelativeToBody = Quaternion.Concatenate(Rotation, Quaternion.Inverse(bodyQuat));
        }
        else
        {
            // 轨道状态：直接使用世界坐标
            LocalPositionRelativeToBody = WorldPosition - ReferenceCelestialBody.WorldPosition;
        }
    }
    
    /// <summary>
    /// 同步飞船位置（从局部坐标更新世界坐标）- 用于降落状态的星球自转
    /// </summary>
    public void SyncWorldPositionFromReference()
    {
        // Does nothing when no reference body is set.
        if (ReferenceCelestialBody == null) return;
        
        if (IsLandedOnBody)
        {
            // 降落状态：飞船跟随星球自转
            Matrix bodyRot = Matrix.CreateRotationY(ReferenceCelestialBody.RotationAngle) * 
                             Matrix.CreateRotationX(ReferenceCelestialBody.AxialTilt);
            
            // 将局部位置转换到世界坐标
            var localPos = Vector3.Transform(LocalPositionRelativeToBody.ToVector3(), bodyRot);
            // Rotates the stored body-frame offset by the body's current rotation and adds the
            // body centre, so a landed ship moves with the spinning surface.
            WorldPosition = ReferenceCelestialBody.WorldPosition + new DVector3(localPos);
            
            // 应用旋转（关键：飞船朝向同步星球自转）
            Quaternion bodyQuat = Quaternion.CreateFromRotationMatrix(bodyRot);
            // The stored local rotation followed by the current body rotation; while the body has
            // not turned, this gives back the rotation stored at landing.
            Rotation = Quaternion.Concatenate(LocalRotationRelativeToBody, bodyQuat);
            // Normalizing keeps floating-point error from building up in the quaternion over
            // repeated syncs.
            Rotation = Quaternion.Normalize(Rotation);
        }
        else
        {
            // 轨道状态：跟随天体平移，不跟随自转
            WorldPosition = ReferenceCelestialBody.WorldPosition + LocalPositionRelativeToBody;
        }
        
        // The orbit branch only follows the body's translation and leaves Rotation alone.
        _lastBodyRotationAngle = ReferenceCelestialBody.RotationAngle;
    }
    
    /// <summary>
    /// 标记所有chunk需要重建mesh
    /// </summary>
    public void MarkAllDirty()
    {
        // Iterates a snapshot, so the flags are set without holding the chunk lock.
        foreach (var chunk in GetChunksSnapshot())
        {
            chunk.IsDirty = true;
        }
    }
    
    /// <summary>
    /// 释放所有chunk的mesh资源
    /// </summary>
    public void DisposeMeshes()
    {
        // Disposes meshes only; the chunks and their blocks remain.
        foreach (var chunk in GetChunksSnapshot())
        {
            chunk.DisposeMesh();
        }
    }
    
    /// <summary>
    /// 序列化飞船数据
    /// </summary>
    public void Serialize(NetDataWriter writer)
    {
        lock (_chunkLock)
        {
            // Layout: ushort chunk count, then per chunk three shorts for its coordinate and a
            // ushort block count, then for each non-air block byte x, y, z followed by TypeId,
            // Health and Rotation. Deserialize reads the fields in this same order.
            writer.Put((ushort)Chunks.Count);
            
            foreach (var (chunkCoord, chunk) in Chunks)
            {
                writer.Put((short)chunkCoord.X);
                writer.Put((short)chunkCoord.Y);
                writer.Put((short)chunkCoord.Z);
                // Deserialize reads exactly this many block records, so the count must equal the
                // number of non-air cells written below.
                writer.Put((ushort)chunk.BlockCount);
                
                for (int x = 0; x < ShipChunk.Size; x++)
                for (int y = 0; y < ShipChunk.Size; y++)
                for (int z = 0; z < ShipChunk.Size; z++)
                {
                    var block = chunk.Blocks[x, y, z];
                    if (!block.IsAir)
                    {
                        writer.Put((byte)x);
                        writer.Put((byte)y);
                        writer.Put((byte)z);
                        writer.Put(block.TypeId);
                        writer.Put(block.Health);
                        writer.Put(block.Rotation);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// 反序列化飞船数据
    /// </summary>
    public void Deserialize(NetDataReader reader)
    {
        // Replaces all contents: old meshes are disposed and every chunk is removed before
        // reading.
        lock (_chunkLock)
        {
            // 清理现有chunk的mesh
            foreach (var chunk in Chunks.Values)
            {
                chunk.DisposeMesh();
            }
            Chunks.Clear();
            // Turret and stats flags are set because the whole block set is replaced.
            _turretsDirty = true;
            _statsDirty = true;
            
            int chunkCount = reader.GetUShort();
            for (int c = 0; c < chunkCount; c++)
            {
                var chunkCoord = new Point3(reader.GetShort(), reader.GetShort(), reader.GetShort());
                // A chunk coordinate that appears twice in the data merges into the same chunk.
                var chunk = GetChunkOrCreate(chunkCoord);
                int blockCount = reader.GetUShort();
                for (int b = 0; b < blockCount; b++)
                {
                    int x = reader.GetByte(), y = reader.GetByte(), z = reader.GetByte();
                    ushort typeId = reader.GetUShort();
                    byte health = reader.GetByte();
                    byte rot = reader.GetByte();
                    // Out-of-range records have already been read in full, so skipping them keeps
                    // the reader aligned with the next record; bytes cannot be negative, so only
                    // the upper bound is checked.
                    if (x >= ShipChunk.Size || y >= ShipChunk.Size || z >= ShipChunk.Size)
                        continue;
                    chunk.SetBlock(x, y, z, Block.Create(typeId, health, rot));
                }
            }
        }
    }
    
    /// <summary>
    /// 序列化为字节数组
    /// </summary>
    public byte[] SerializeToBytes()
    {
        var writer = new NetDataWriter();
        Serialize(writer);
        // CopyData returns just the bytes that were written.
        return writer.CopyData();
    }
    
    /// <summary>
    /// 从字节数组反序列化
    /// </summary>
    public void DeserializeFromBytes(byte[] data)
    {
        var reader = new NetDataReader(data);
        // Deserialize is followed by flagging every chunk, so that all meshes are rebuilt from the
        // new blocks.
        Deserialize(reader);
        // 标记所有chunk需要重建mesh
        foreach (var chunk in GetChunksSnapshot())
        {
            chunk.IsDirty = true;
        }
    }
    
    /// <summary>
    /// Rounds toward negative infinity for positive b: a = -1, b = 16 gives (-1-16+1)/16 = -1, and
    /// a = -16 gives -31/16 = -1 after truncation.
    /// </summary>
    private static int FloorDiv(int a, int b) => a < 0 ? (a - b + 1) / b : a / b;
    /// <summary>
    /// C# % keeps the sign of a, so -1 % 16 = -1 is shifted to 15.
    /// </summary>
    private static int Mod(int a, int b) { int m = a % b; return m < 0 ? m + b : m; }
    
    /// <summary>
    /// Distance and HitPoint are in world units, and Normal is the face through which the ray
    /// entered the hit block.
    /// </summary>
    public struct RaycastResult
    {
        public bool Hit;
        public Point3 BlockCoord;
        public Block Block;
        public float Distance;
        public Vector3 HitPoint;
        public Vector3 Normal;
    }
    
    /// <summary>
    /// A voxel grid traversal (Amanatides–Woo): it steps from cell to cell along the ray in block
    /// space, always crossing whichever axis boundary comes next.
    /// </summary>
    public RaycastResult Raycast(DVector3 rayOrigin, Vector3 rayDirection, float maxDistance)
    {
        var localRayOrigin = rayOrigin - WorldPosition;
        Matrix shipRotMat = Matrix.CreateFromQuaternion(Rotation);
        Matrix invRotMat = Matrix.Transpose(shipRotMat);
        
        var invRayOrigin = Vector3.Transform(localRayOrigin.ToVector3(), invRotMat); 
        // Rotation keeps the direction's length; if rayDirection has unit length, t below is the
        // distance in blocks.
        var invRayDirection = Vector3.Transform(rayDirection, invRotMat);
        
        invRayOrigin /= ShipRenderer.RenderScale;
        float localMaxDistance = maxDistance / ShipRenderer.RenderScale;
        
        // The start cell is tested first with a zero normal, so an origin inside a solid block
        // hits at distance 0.
        int mapX = (int)MathF.Floor(invRayOrigin.X);
        int mapY = (int)MathF.Floor(invRayOrigin.Y);
        int mapZ = (int)MathF.Floor(invRayOrigin.Z);
        
        // An axis with zero direction gets step +1, but its tMax is float.MaxValue, so it is never
        // chosen.
        int stepX = invRayDirection.X >= 0 ? 1 : -1;
        int stepY = invRayDirection.Y >= 0 ? 1 : -1;
        int stepZ = invRayDirection.Z >= 0 ? 1 : -1;
        
        // tMax is the ray distance to the first boundary on each axis: origin X 2.3 moving +X at
        // 0.5 gives (3 - 2.3) / 0.5 = 1.4.
        float tMaxX = invRayDirection.X != 0 ? (stepX > 0 ? (mapX + 1 - invRayOrigin.X) : (invRayOrigin.X - mapX)) / MathF.Abs(invRayDirection.X) : float.MaxValue;
        float tMaxY = invRayDirection.Y != 0 ? (stepY > 0 ? (mapY + 1 - invRayOrigin.Y) : (invRayOrigin.Y - mapY)) / MathF.Abs(invRayDirection.Y) : float.MaxValue;
        float tMaxZ = invRayDirection.Z != 0 ? (stepZ > 0 ? (mapZ + 1 - invRayOrigin.Z) : (invRayOrigin.Z - mapZ)) / MathF.Abs(invRayDirection.Z) : float.MaxValue;
        
        // tDelta is the distance needed to cross one whole cell on that axis: a direction
        // component of 0.5 gives 2.
        float tDeltaX = invRayDirection.X != 0 ? MathF.Abs(1.0f / invRayDirection.X) : float.MaxValue;
        float tDeltaY = invRayDirection.Y != 0 ? MathF.Abs(1.0f / invRayDirection.Y) : float.MaxValue;
        float tDeltaZ = invRayDirection.Z != 0 ? MathF.Abs(1.0f / invRayDirection.Z) : float.MaxValue;
        
        float t = 0f;
        Vector3 normal = Vector3.Zero;
        
        // Cells entered before t reaches the limit are still tested, even when their far side lies
        // past maxDistance.
        while (t < localMaxDistance)
        {
            var blockPos = new Point3(mapX, mapY, mapZ);
            var block = GetBlockAt(blockPos);
            if (!block.IsAir)
            {
                // Maps the entry point back to world space: scale by RenderScale, rotate, then add
                // the float Position.
                var worldHitPoint = Vector3.Transform((invRayOrigin + invRayDirection * t) * ShipRenderer.RenderScale, Matrix.CreateFromQuaternion(Rotation)) + Position;
                var worldNormal = Vector3.TransformNormal(normal, Matrix.CreateFromQuaternion(Rotation));
                
                return new RaycastResult
                {
                    Hit = true,
                    BlockCoord = blockPos,
                    Block = block,
                    Distance = t * ShipRenderer.RenderScale,
                    HitPoint = worldHitPoint,
                    Normal = worldNormal
                };
            }
            
            // When X and Y tie, the Y or Z branch is taken; the normal always points back against
            // the step just made.
            if (tMaxX < tMaxY)
            {
                if (tMaxX < tMaxZ) { t = tMaxX; tMaxX += tDeltaX; mapX += stepX; normal = new Vector3(-stepX, 0, 0); }
                else { t = tMaxZ; tMaxZ += tDeltaZ; mapZ += stepZ; normal = new Vector3(0, 0, -stepZ); }
            }
            else
            {
                if (tMaxY < tMaxZ) { t = tMaxY; tMaxY += tDeltaY; mapY += stepY; normal = new Vector3(0, -stepY, 0); }
                else { t = tMaxZ; tMaxZ += tDeltaZ; mapZ += stepZ; normal = new Vector3(0, 0, -stepZ); }
            }
        }
        
        // The other fields keep their default values on a miss.
        return new RaycastResult { Hit = false };
    }
}

public static class ShipChunkExtensions
{
    /// <summary>
    /// Sets IsDirty so that the chunk's mesh is rebuilt.
    /// </summary>
    public static void MarkDirty(this ShipChunk chunk) => chunk.IsDirty = true;
}

/// <summary>
/// Metadata for blueprints/ship designs
/// </summary>
public class BlueprintMetadata
{
    /// <summary>
    /// Defaults give a new blueprint a placeholder name, author and empty description.
    /// </summary>
    public string Name { get; set; } = "Unnamed Ship";
    public string Author { get; set; } = "Unknown";
    public string Description { get; set; } = "";
    /// <summary>
    /// Both timestamps take the UTC time at construction.
    /// </summary>
    public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedTime { get; set; } = DateTime.UtcNow;
    public int Version { get; set; } = 1;
    
    // Ship statistics
    public int BlockCount { get; set; }
    /// <summary>
    /// These statistics are plain stored values; nothing in this class computes them.
    /// </summary>
    public float Mass { get; set; }
    public int ThrusterCount { get; set; }
    public float PowerGeneration { get; set; }
    public float ShieldStrength { get; set; }
    public int CargoCapacity { get; set; }
}
