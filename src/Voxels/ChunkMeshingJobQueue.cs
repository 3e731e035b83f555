/*
 * Moves chunk meshing off the caller's thread onto at most one thread-pool worker at a time.
 * QueueChunk snapshots the chunk's neighborhood on the calling thread and enqueues a job. The
 * worker runs ChunkMesher.BuildMeshData on those copies and posts the results. ProcessCompleted,
 * called with the GraphicsDevice, disposes old meshes and uploads new ones. IsMeshBuildQueued
 * blocks duplicate jobs for a chunk until its result is processed.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Concurrent;
using System.Threading;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Queues chunk remeshing work off the render thread.
/// Called on the main thread; the worker thread computes meshes and returns them
/// for upload on the main thread.
/// </summary>
public static class ChunkMeshingJobQueue
{
    private static readonly ConcurrentQueue<MeshingJob> JobQueue = new();
    private static readonly ConcurrentQueue<CompletedMesh> CompletedJobs = new();
    /// <summary>
    /// Set to 1 while a worker is scheduled or running and back to 0 when it drains the queue,
    /// changed only through Interlocked.
    /// </summary>
    private static int _workerRunning;

    public static void QueueChunk(Ship ship, ShipChunk chunk, int atlasSize)
    {
        // A chunk with a pending job is skipped and its IsDirty flag is left as it was.
        if (chunk.IsMeshBuildQueued)
            return;

        var snapshot = ChunkNeighborhoodSnapshot.Capture(ship, chunk.ChunkCoord);
        var chunkBlocks = snapshot.GetChunkBlocks(chunk.ChunkCoord);
        // When the ship yields no copy of the chunk, nothing is queued and both flags stay
        // unchanged.
        if (chunkBlocks == null)
            return;

        chunk.IsMeshBuildQueued = true;
        // Cleared at queue time, not on completion, so the flag afterwards reflects only changes
        // made after this capture.
        chunk.IsDirty = false;

        JobQueue.Enqueue(new MeshingJob
        {
            Chunk = chunk,
            Snapshot = snapshot,
            Blocks = chunkBlocks,
            AtlasSize = atlasSize,
        });

        StartWorker();
    }

    public static void ProcessCompleted(GraphicsDevice device)
    {
        while (CompletedJobs.TryDequeue(out var completed))
        {
            var chunk = completed.Chunk;
            // Runs on the thread that owns the GraphicsDevice, so GPU resources are created and
            // disposed only here.
            chunk.Mesh?.Dispose();

            if (completed.MeshData.HasGeometry)
            {
                var mesh = new ChunkMesh();
                mesh.SetData(device, completed.MeshData.Vertices, completed.MeshData.Indices);
                chunk.Mesh = mesh;
            }
            else
            {
                chunk.Mesh = null;
            }

            // Releasing the flag here lets the chunk be queued again once its result is installed.
            chunk.IsMeshBuildQueued = false;
        }
    }

    private static void StartWorker()
    {
        // Only one worker processes jobs at a time.
        if (Interlocked.CompareExchange(ref _workerRunning, 1, 0) != 0)
            return;

        ThreadPool.QueueUserWorkItem(_ =>
        {
            ProcessJobs();
        });
    }

    private static void ProcessJobs()
    {
        while (JobQueue.TryDequeue(out var job))
        {
            // Reads only the copied blocks and snapshot, apart from the chunk's coordinate.
            var meshData = ChunkMesher.BuildMeshData(job.Blocks, job.Chunk.ChunkCoord, job.Snapshot, job.AtlasSize);
            CompletedJobs.Enqueue(new CompletedMesh
            {
                Chunk = job.Chunk,
                MeshData = meshData,
            });
        }

        Interlocked.Exchange(ref _workerRunning, 0);

        // Catch any jobs that arrived between TryDequeue and Interlocked.Exchange.
        if (!JobQueue.IsEmpty)
            StartWorker();
    }

    private class MeshingJob
    {
        public ShipChunk Chunk { get; init; }
        public ChunkNeighborhoodSnapshot Snapshot { get; init; }
        public Block[,,] Blocks { get; init; }
        public int AtlasSize { get; init; }
    }

    private class CompletedMesh
    {
        public ShipChunk Chunk { get; init; }
        public ChunkMesher.ChunkMeshData MeshData { get; init; }
    }
}
