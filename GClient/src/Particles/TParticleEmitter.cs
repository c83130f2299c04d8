using GClient.Levels;
using Microsoft.Xna.Framework;

namespace GClient.Particles;

/// <summary>A live particle emitter's state: emission timing and limits,
/// clipping, the particle template, its modifiers and the live
/// particles.</summary>
internal sealed class TParticleEmitter
{
    /// <summary>
    /// Frozen particles keep their full lifetime once the emitter dies.
    /// </summary>
    public bool IsFrozen;                 // keep full lifetime when emitter dies
    public bool ContinueAfterDestroy;     // keep running after the emitter is destroyed
    public bool AttachPosition;           // particles follow origin deltas

    /// <summary>
    /// With both delays at 0.5 and NrOfParticles at 1, one particle spawns every half second.
    /// </summary>
    public float DelayMin = 0.5f;         // seconds between emission events
    public float DelayMax = 0.5f;
    public int NrOfParticles = 1;         // particles spawned per event
    public int MaxParticles = 100;        // per-emitter cap

    public Vector2 EmissionOffset;        // spawn offset from emitter position (px)
    public bool EmitAutomatically = true; // false: emits only when triggered
    public bool AutoRotation;             // drawn rotation follows movement
    public bool FirstInFront = true;      // draw order: first or last in front

    /// <summary>
    /// Null means no clipping box. X, Y, Z and W hold left, top, right and bottom.
    /// </summary>
    public Vector4? ClippingBox;          // Left/Top/Right/Bottom in emitter px
    public bool ClipToScreen;
    public bool WrapToClippingBox;        // wrap particles inside the box

    public ParticleTemplate Template = new();
    /// <summary>
    /// Wiggle modifiers get their StateSlot from NextStateSlot, starting at -1 until one is
    /// assigned.
    /// </summary>
    public readonly List<Modifier> Modifiers = new();
    public readonly List<Particle> Particles = new();
    /// <summary>
    /// Null ends the chain.
    /// </summary>
    public TParticleEmitter? Drop;        // child emission chain

    /// <summary>Simulation clock in seconds.</summary>
    public float Age;

    /// <summary>Clock time of the next emission event.</summary>
    public float NextEmitAt;

    /// <summary>Total particles ever emitted (spawn-order counter).</summary>
    public int EmittedTotal;

    /// <summary>Stop emitting but let live particles finish.</summary>
    public bool Stopped;

    /// <summary>Origin's position last frame (attach-mode delta).</summary>
    public Vector2 LastOriginPx;

    /// <summary>Next per-particle modifier state slot to hand out.</summary>
    public int NextStateSlot;
}
