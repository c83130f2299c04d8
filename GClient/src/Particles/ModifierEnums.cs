namespace GClient.Particles;

/// <summary>What a modifier edits: every live particle, the emitter's template, or each particle.</summary>
internal enum ModScope { Global, Emit, Local }

/// <summary>When a modifier applies: once, repeatedly at random intervals, or over an age range.</summary>
internal enum ModSchedule { Once, Impulse, Range }

/// <summary>How a modifier value combines with the current one.</summary>
internal enum ModOp { Replace, Add, Multiply }

/// <summary>The particle value a modifier entry edits.</summary>
internal enum ModVar
{
    X, Y, MoveX, MoveY, Angle, Speed, Rotation, Spin, StretchX, StretchY,
    Red, Green, Blue, Alpha, Zoom, LightIntensity, LightRadius, LightDir, LightArc,
}
