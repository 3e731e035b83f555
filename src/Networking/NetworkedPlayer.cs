using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using LiteNetLib;

namespace StarmadeRemake.Networking
{
    /// <summary>
    /// Represents a networked player with state and interpolation.
    /// </summary>
    public class NetworkedPlayer
    {
        public int Id { get; }
        public string Name { get; set; }
        public bool IsLocal { get; }
        public NetPeer? Peer { get; set; }
        public int Latency { get; set; }

        // Position & Rotation
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.Identity;
        public Vector3 Velocity { get; set; }

        // Previous state for interpolation
        public Vector3 PreviousPosition { get; set; }
        public Quaternion PreviousRotation { get; set; } = Quaternion.Identity;
        public float LastUpdateTime { get; set; }
        public float PreviousUpdateTime { get; set; }

        // Interpolation
        private float _interpolationTime;
        private const float InterpolationDuration = 0.1f; // 100ms

        // Thruster state
        public byte ThrusterState { get; set; }

        // Location info
        public int CurrentStarSeed { get; set; }
        public string CurrentStarName { get; set; } = "Unknown";
        public bool IsWarping { get; set; }
        public int WarpTargetStarSeed { get; set; }
        public Vector3 GalaxyPosition { get; set; }

        // State buffer for interpolation
        private readonly Queue<(float time, Vector3 pos, Quaternion rot)> _stateBuffer = new();
        private const int MaxBufferedStates = 20;

        public NetworkedPlayer(int id, string name, bool isLocal)
        {
            Id = id;
            Name = name;
            IsLocal = isLocal;
        }

        /// <summary>
        /// Buffer a state update for interpolation.
        /// </summary>
        public void BufferState(float time, Vector3 position, Quaternion rotation)
        {
            _stateBuffer.Enqueue((time, position, rotation));
            // Drops the oldest entries so at most twenty are held. The queue keeps arrival order.
            while (_stateBuffer.Count > MaxBufferedStates)
            {
                _stateBuffer.Dequeue();
            }
        }

        /// <summary>
        /// Get interpolated state at a specific time (for smooth rendering).
        /// </summary>
        public (Vector3 pos, Quaternion rot) GetStateAtTime(float time)
        {
            // With nothing buffered, the most recently received state is used as is.
            if (_stateBuffer.Count == 0)
                return (Position, Rotation);

            var states = _stateBuffer.ToArray();
            // This assumes entries were buffered in ascending time order. An out-of-order entry
            // can make a gap unmatched, and the method then falls through to the edge states.
            for (int i = 0; i < states.Length - 1; i++)
            {
                if (states[i].time <= time && states[i + 1].time > time)
                {
                    // Fraction of the way from states[i] to states[i + 1]. The loop only gets here
                    // when the two timestamps differ, so the division never hits zero. Example:
                    // stamps 1.0 and 1.2 with time 1.05 give t = 0.25.
                    float t = (time - states[i].time) / (states[i + 1].time - states[i].time);
                    var pos = Vector3.Lerp(states[i].pos, states[i + 1].pos, t);
                    var rot = Quaternion.Slerp(states[i].rot, states[i + 1].rot, t);
                    return (pos, rot);
                }
            }

            // Return latest known state if the time is past the buffer
            if (time > states[^1].time)
                return (states[^1].pos, states[^1].rot);

            // Otherwise return the oldest buffered state
            return (states[0].pos, states[0].rot);
        }

        public void OnStateReceived(Vector3 position, Quaternion rotation, Vector3 velocity, float timestamp)
        {
            // The old values must be copied before they are overwritten. Otherwise the blend would
            // start from the new state and the ship would snap to it.
            PreviousPosition = Position;
            PreviousRotation = Rotation;
            PreviousUpdateTime = LastUpdateTime;
            
            Position = position;
            Rotation = rotation;
            Velocity = velocity;
            LastUpdateTime = timestamp;
            
            // Restarts the blend so the next frames move from the previous state toward the new
            // one.
            _interpolationTime = 0;
        }

        /// <summary>
        /// Get interpolated position for smooth rendering.
        /// </summary>
        public Vector3 GetInterpolatedPosition(float deltaTime)
        {
            if (IsLocal)
                return Position;

            // Only the position getter advances the timer. The rotation getter reads the same
            // value, so calling the position getter first in a frame keeps both in step.
            _interpolationTime += deltaTime;
            
            // Lerp factor based on interpolation progress
            float t = MathHelper.Clamp(_interpolationTime / InterpolationDuration, 0f, 1f);
            
            var pos = Vector3.Lerp(PreviousPosition, Position, t);
            
            // Extrapolation for smoother movement between updates
            if (t >= 1f)
            {
                // Time spent past the blend window. Velocity carries the ship forward with no
                // upper limit until the next update resets the timer. Example: 0.3s since the last
                // update gives 0.2s of extrapolation.
                float extraTime = _interpolationTime - InterpolationDuration;
                pos += Velocity * extraTime;
            }
            
            return pos;
        }

        /// <summary>
        /// Get interpolated rotation for smooth rendering.
        /// </summary>
        public Quaternion GetInterpolatedRotation(float deltaTime)
        {
            if (IsLocal)
                return Rotation;

            float t = MathHelper.Clamp(_interpolationTime / InterpolationDuration, 0f, 1f);
            return Quaternion.Slerp(PreviousRotation, Rotation, t);
        }

        /// <summary>
        /// Check if player is in the same star system.
        /// </summary>
        public bool IsInSameSystem(int starSeed)
        {
            // A player who is warping counts as outside every system, even the one whose seed
            // matches.
            return CurrentStarSeed == starSeed && !IsWarping;
        }
    }
}
