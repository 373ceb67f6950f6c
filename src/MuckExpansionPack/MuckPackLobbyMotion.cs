/*
 * Immutable sample of a lobby avatar's speed and whether it is grounded or jumping, fixed at
 * construction.
 */
namespace MuckExpansionPack;

/// <summary>One lobby avatar motion sample.</summary>
public readonly struct MuckPackLobbyMotion
{
    public MuckPackLobbyMotion(float speed, bool grounded, bool jumping)
    {
        Speed = speed;
        Grounded = grounded;
        Jumping = jumping;
    }
    public float Speed { get; }
    public bool Grounded { get; }
    public bool Jumping { get; }
}
