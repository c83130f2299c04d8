using GClient.Rendering;
using Microsoft.Xna.Framework;

namespace GClient.Particles;

/// <summary>Default per-particle values of an emitter — the image may be
/// empty (no particle image).</summary>
internal sealed class ParticleTemplate
{
    /// <summary>
    /// Relative to the emitter, in tiles; a live particle's PosPx is absolute in level pixels.
    /// </summary>
    public float X, Y;               // start position relative to emitter
    public float MoveX, MoveY;       // tiles per second
    /// <summary>
    /// Angle and Speed move the particle forward; MoveX and MoveY add a fixed drift.
    /// </summary>
    public float Angle;              // initial movement angle, radians
    public float Speed;              // forward speed, tiles per second
    public float Spin;               // rotation per second, radians
    /// <summary>
    /// Seconds a particle lives; a particle's Age counts toward it.
    /// </summary>
    public float Lifetime = 1.0f;    // seconds
    public float Rotation;
    public float Alpha = 1.0f;
    public float Zoom = 1.0f;
    public float StretchX = 1.0f;
    public float StretchY = 1.0f;
    public float Red = 1.0f, Green = 1.0f, Blue = 1.0f;
    public bool DrawAsLight;
    public int Mode = 1;
    public string Image = "";
    public readonly LightSettings Light = new();
}

/// <summary>One simulated particle.</summary>
internal sealed class Particle
{
    /// <summary>
    /// Level pixels, not tiles as for players.
    /// </summary>
    public Vector2 PosPx; // position in level pixels

    /// <summary>
    /// Age runs in seconds up to Lifetime.
    /// </summary>
    public float Age, Lifetime;
    public float Angle, Speed, MoveX, MoveY;
    public float Rotation, Spin;
    public float Zoom, StretchX, StretchY;
    public float Red, Green, Blue, Alpha;
    public int Mode;
    public bool IsLight;
    /// <summary>
    /// Empty means no image.
    /// </summary>
    public string ImageName = "";

    /// <summary>Per-particle light, drawn at the particle's
    /// position.</summary>
    public Vector3 LightColor;
    public float LightIntensity;
    public float LightRadius;
    public LightShape LightShape;
    public float LightDir;
    public float LightArc;
    public int LightMode;

    /// <summary>Per-particle random state slots (modifier wiggle).</summary>
    public float[] ModState = Array.Empty<float>();
}
