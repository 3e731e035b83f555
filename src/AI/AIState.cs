/*
 * AI behaviour states, ship roles and faction stances, as plain enums.
 */
namespace StarmadeRemake.AI;

public enum AIState
{
    Idle,
    Patrol,
    Pursue,
    Attack,
    Evade
}

public enum AIShipType
{
    Scout,
    Fighter,
    Gunship
}

public enum AIFaction
{
    Neutral,
    Hostile,
    Friendly
}
