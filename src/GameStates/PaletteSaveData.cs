/*
 * Carries a single list of block IDs, initialised empty, not null.
 */
using System.Collections.Generic;

namespace StarmadeRemake.GameStates;

internal class PaletteSaveData
{
    public List<ushort> BlockIds { get; set; } = new List<ushort>();
}
