using System;
using System.Collections.Generic;
using System.Text.Json;
using GClient.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Particles;

/// <summary>
/// Port of Turbulenz <c>ParticleEmitterManager</c>/<c>ParticleEmitter</c> + <c>Modifier</c>.
/// The reference emits tile-unit particles (the with-camera SpriteBatch scales them to world
/// units); here positions are held in CAMERA pixels (16 world-px per tile, origin = screen
/// centre). Emitters live on a CLIENT-side timeline (<c>Age</c>, seconds since <c>ptc_create</c>).
///
/// Iteration order is a <see cref="SortedDictionary{TKey,TValue}"/> over (owner, id) so the
/// per-frame update — including the shared global-modifier variable state — is deterministic.
/// </summary>
public sealed class ParticleEmitterManager
{
    // ---------------------------------------------------------------------
    // Reference caps. ptc_set clamps to these and logs the clamped value.
    // ---------------------------------------------------------------------
    private const int TileSize = 16;
    private const int MaxNrOfParticles = 100;
    private const int MaxMaxParticles = 1000;
    private const float MaxLifetime = 60f;

    /// <summary>
    /// Counts particles of every emitter and drop prototype together.
    /// </summary>
    private const int GlobalParticleCap = 10000;
    /// <summary>
    /// Floors emission delays and impulse intervals, which also limits how many bursts or impulses
    /// a single frame can fire.
    /// </summary>
    private const float MinDelay = 0.05f;
    /// <summary>Particle lights handed to the lightmap per frame; further lights are skipped.</summary>
    private const int MaxParticleLights = 256;
    /// <summary>Extra tiles around the view within which particle lights are still collected.</summary>
    private const int LightGridMarginTiles = 12;
    /// <summary>Margin around the view used by clip-to-screen emitters.</summary>
    private const int ScreenClipMarginPx = 64;

    // ---------------------------------------------------------------------
    // Infrastructure
    // ---------------------------------------------------------------------
    private readonly ScriptImageManager _images;

    /// <summary>
    /// The callback receives null when the asset cannot be resolved.
    /// </summary>
    private readonly Action<string, Action<string>> _resolveAsset; // content-root relative -> loaded file path

    /// <summary>1x1 white, drawn tinted for image-less particles.</summary>
    private Texture2D _pixel;
    /// <summary>Additive/over/subtractive blend states are part of particle semantics
    /// (mode 0/1/2) and cannot be expressed per-particle inside one SpriteBatch draw,
    /// so the batch is split on blend changes.</summary>
    private BlendState _subtractBlend;
    private BlendState _activeBlend = BlendState.AlphaBlend;

    /// <summary>Live particles across every emitter and drop prototype, kept in step with
    /// the per-emitter counts (replaces Turbulenz's nrOfLiveParticles walk).</summary>
    private int _liveCount;

    /// <summary>Deterministic ordering by (owner, id).</summary>
    private readonly SortedDictionary<(string, int), TParticleEmitter> _emitters = new();

    /// <summary>Loaded textures by asset name.</summary>
    private readonly Dictionary<string, Texture2D> _textures = new();
    private readonly HashSet<string> _requestedTextures = new();

    private readonly Random _random = new();
    /// <summary>Reused scratch list of keys to reap.</summary>
    private readonly List<(string, int)> _removeKeys = new();

    public ParticleEmitterManager(ScriptImageManager images, Action<string, Action<string>> resolveAsset)
    {
        _images = images;
        _resolveAsset = resolveAsset;
    }

    #region Script API handlers

    /// <summary>ptc_set: applies one JSON prop to the emitter at (<paramref name="owner"/>,
    /// <paramref name="id"/>) — the emitter itself, or its drop-particle prototype when
    /// <paramref name="path"/> is "drop" — CREATING it on first use. Unknown prop names are
    /// ignored (reference behaviour); script values outside reference caps are clamped
    /// and logged.</summary>
    public void Set(string owner, int id, string path, JsonElement props)
    {
        var emitter = Resolve(owner, id, path, create: true);
        if (emitter == null)
        {
            return;
        }

        foreach (var entry in props.EnumerateObject())
        {
            try
            {
                // Resolve returns non-null only for "" or "drop", so a non-empty path here means
                // the drop prototype.
                ApplyEmitterProp(emitter, entry.Name, entry.Value, path.Length > 0);
            }
            catch (Exception ex)
            {
                // A bad value for one prop is logged and skipped. The other props still apply.
                Console.WriteLine($"[ptc] set {owner}:{id}{PathSuffix(path)}.{entry.Name} failed: {ex.Message}");
            }
        }
    }

    /// <summary>ptc_emit (ptc_createburst): immediate burst at the emitter's image position
    /// plus its EmissionOffset — independent of the automatic stream.</summary>
    public void Emit(string owner, int id, string path)
    {
        var emitter = Resolve(owner, id, path, create: true);
        if (emitter == null || emitter.Stopped)
        {
            return;
        }

        SpawnBurst(emitter, OriginPx(owner, id, emitter));
    }

    /// <summary>ptc_removeparticles: kills every live particle immediately.</summary>
    public void RemoveParticles(string owner, int id, string path)
    {
        var emitter = Resolve(owner, id, path, create: false);
        if (emitter == null)
        {
            return;
        }

        // On the "drop" path only the drop's particles are cleared. The count is taken before
        // Clear empties the list.
        _liveCount -= emitter.Particles.Count;
        emitter.Particles.Clear();
    }

    /// <summary>ptc_removemodifiers: clears the emitter's modifier list.</summary>
    public void RemoveModifiers(string owner, int id, string path)
    {
        Resolve(owner, id, path, create: false)?.Modifiers.Clear();
    }

    /// <summary>ptc_addmod: appends a modifier. <paramref name="scope"/> is global|emit|local,
    /// <paramref name="schedule"/> is once|impulse|range; entries are arrays of
    /// [<c>var</c>, <c>op</c>, min, max].</summary>
    public void AddModifier(string owner, int id, string path, int modId, string scope, string schedule,
        float rangeMin, float rangeMax, JsonElement entries)
    {
        var emitter = Resolve(owner, id, path, create: true);
        if (emitter == null)
        {
            return;
        }

        var modifier = new Modifier
        {
            Id = modId,
            Scope = scope switch { "global" => ModScope.Global, "emit" => ModScope.Emit, _ => ModScope.Local },
            Schedule = schedule switch
            {
                "impulse" => ModSchedule.Impulse,
                "range" => ModSchedule.Range,
                _ => ModSchedule.Once
            },
            RangeMin = rangeMin,
            RangeMax = rangeMax
        };
        // Per-particle modifiers track fired state in their particles' ModState slots;
        // global and emit-scope states live in the modifier itself.
        if (modifier.Scope == ModScope.Local && modifier.Schedule != ModSchedule.Range)
        {
            // Range-scheduled local modifiers need no state, because they depend only on the
            // particle's age.
            modifier.StateSlot = emitter.NextStateSlot++;
        }
        foreach (var e in entries.EnumerateArray())
        {
            if (TryParseEntry(e, out var entry))
            {
                modifier.Entries.Add(entry);
            }
        }
        emitter.Modifiers.Add(modifier);
    }

    /// <summary>ptc_extendmod: appends one entry to a previously added modifier; ignored
    /// (logged) if that modifier is gone.</summary>
    public void ExtendModifier(string owner, int id, string path, int modId, JsonElement entry)
    {
        // If several modifiers share this id, Find returns the first.
        var mod = Resolve(owner, id, path, create: false)?.Modifiers.Find(m => m.Id == modId);
        if (mod == null)
        {
            Console.WriteLine($"[ptc] addmod on {owner}:{id}{PathSuffix(path)}: modifier {modId} is gone; ignored.");
            return;
        }

        if (TryParseEntry(entry, out var parsed))
        {
            mod.Entries.Add(parsed);
        }
    }

    private static bool TryParseEntry(JsonElement entry, out ModEntry parsed)
    {
        parsed = default;
        // Entries that are not arrays of at least four items are skipped. An unknown var name
        // falls back to Zoom, and an unknown op falls back to Add.
        if (entry.ValueKind != JsonValueKind.Array || entry.GetArrayLength() < 4)
        {
            return false;
        }

        parsed = new ModEntry
        {
            Var = entry[0].GetString() switch
            {
                "x" => ModVar.X, "y" => ModVar.Y,
                "movex" => ModVar.MoveX, "movey" => ModVar.MoveY,
                "angle" => ModVar.Angle, "speed" => ModVar.Speed,
                "rotation" => ModVar.Rotation, "spin" => ModVar.Spin,
                "stretchx" => ModVar.StretchX, "stretchy" => ModVar.StretchY,
                "red" => ModVar.Red, "green" => ModVar.Green, "blue" => ModVar.Blue, "alpha" => ModVar.Alpha,
                "lightintensity" => ModVar.LightIntensity, "lightradius" => ModVar.LightRadius,
                "lightdir" => ModVar.LightDir, "lightarc" => ModVar.LightArc,
                _ => ModVar.Zoom
            },
            Op = entry[1].GetString() switch { "replace" => ModOp.Replace, "multiply" => ModOp.Multiply, _ => ModOp.Add },
            Min = (float)entry[2].GetDouble(),
            Max = (float)entry[3].GetDouble()
        };
        return true;
    }

    /// <summary>ptc_read on a particle script object: "currentparticlecount" (live particles)
    /// or "emittedparticles" (running count). Unknown emitter → 0.</summary>
    public double Read(string owner, int id, string path, string prop)
    {
        var emitter = Resolve(owner, id, path, create: false);
        if (emitter == null)
        {
            return 0;
        }

        // EmittedTotal is never reduced, not even by RemoveParticles.
        return prop switch
        {
            "currentparticlecount" => emitter.Particles.Count,
            "emittedparticles" => emitter.EmittedTotal,
            _ => 0
        };
    }

    /// <summary>Called when an image is destroyed. With ContinueAfterDestroy and live
    /// particles the emitter is stopped, re-anchored at the image's last position and kept
    /// until its particles die; otherwise it is removed at once.</summary>
    public void OnImageDestroyed(string owner, int id)
    {
        if (!_emitters.TryGetValue((owner, id), out var emitter))
        {
            return;
        }

        // Drop particles count too, so an emitter whose only survivors are drop particles is kept.
        if (emitter.ContinueAfterDestroy && LiveCountOf(emitter) > 0)
        {
            // If the image position can no longer be read, the last stored origin is kept.
            if (_images.TryGetImagePosition(owner, id, out var position))
            {
                emitter.LastOriginPx = position;
            }
            emitter.Stopped = true;
            return;
        }
        RemoveEmitter((owner, id));
    }

    /// <summary>Session teardown for the sender: remove its emitters, killing particles.</summary>
    public void DestroyOwnedBy(string owner)
    {
        // Keys are gathered first because a SortedDictionary cannot be changed while it is being
        // enumerated.
        _removeKeys.Clear();
        foreach (var key in _emitters.Keys)
        {
            if (key.Item1 == owner)
            {
                _removeKeys.Add(key);
            }
        }
        foreach (var key in _removeKeys)
        {
            RemoveEmitter(key);
        }
    }

    /// <summary>Full reset — drops every emitter and particle.</summary>
    public void Clear()
    {
        _emitters.Clear();
        _liveCount = 0;
    }

    #endregion

    #region Update

    public void Update(float dt, Rectangle viewRectPx)
    {
        if (_emitters.Count == 0)
        {
            return;
        }

        // Recount from the emitters so the global cap starts each frame from the real total.
        _liveCount = 0;
        foreach (var e in _emitters.Values)
        {
            _liveCount += LiveCountOf(e);
        }

        _removeKeys.Clear();
        // Reaping is deferred until after the loop for the same reason.
        foreach (var (key, emitter) in _emitters)
        {
            var (owner, id) = key;
            UpdateEmitter(owner, id, emitter, dt, viewRectPx);
            // An emitter is reaped only once both its own particles and its drop's particles are
            // gone.
            if (emitter.Stopped && LiveCountOf(emitter) == 0)
            {
                _removeKeys.Add(key);
            }
        }
        foreach (var key in _removeKeys)
        {
            RemoveEmitter(key);
        }
    }

    private void UpdateEmitter(string owner, int id, TParticleEmitter e, float dt, Rectangle viewRect)
    {
        if (e.IsFrozen)
        {
            return;
        }

        // Age advances before spawning, so a burst falling due within this frame fires now.
        e.Age += dt;
        var originPx = OriginPx(owner, id, e);

        // Automatic spawn: one burst per elapsed clock, phase carried in NextEmitAt so the
        // stream stays continuous across frame hitches.
        if (!e.Stopped && e.EmitAutomatically && e.NrOfParticles > 0)
        {
            // Each pass adds at least MinDelay to NextEmitAt, so the loop always ends. A long
            // frame fires every burst it missed: with a fixed 0.1 s delay, Age 0.35 and NextEmitAt
            // 0.1 spawn at 0.1, 0.2 and 0.3 and leave NextEmitAt at 0.4.
            while (e.Age >= e.NextEmitAt)
            {
                // Particles spawned here are aged and moved in this same frame, before they are
                // first drawn.
                SpawnBurst(e, originPx);
                e.NextEmitAt += MathF.Max(MinDelay, Rand(e.DelayMin, e.DelayMax));
            }
        }

        // Clock-scoped modifiers run once per frame (they're independent of any particle).
        foreach (var mod in e.Modifiers)
        {
            if (mod.Scope != ModScope.Local)
            {
                EvaluateEmitterClockModifier(e, mod, dt);
            }
        }

        // Drops are children: their clock and modifier state run only while their parent
        // is simulated, so a frozen emitter freezes its drops too.
        UpdateParticles(e, originPx, dt, viewRect);
        if (e.Drop != null)
        {
            var drop = e.Drop;
            // The drop's clock advances only here, so drop Once/Impulse modifiers are timed by the
            // parent's updates.
            drop.Age += dt;
            foreach (var mod in drop.Modifiers)
            {
                if (mod.Scope != ModScope.Local)
                {
                    EvaluateEmitterClockModifier(drop, mod, dt);
                }
            }
            // Drop particles created by deaths above are updated in the same frame. The parent
            // origin is passed so a drop's clipping box is anchored to the parent image.
            UpdateParticles(drop, originPx, dt, viewRect);
        }
    }

    private void UpdateParticles(TParticleEmitter e, Vector2 originPx, float dt, Rectangle viewRect)
    {
        var list = e.Particles;
        var write = 0;
        // Compacts in place. Survivors are copied down to index write and the tail is trimmed once
        // at the end, so removal is a single pass.
        for (var read = 0; read < list.Count; read++)
        {
            var p = list[read];
            p.Age += dt;
            if (p.Age >= p.Lifetime)
            {
                // The dead particle is uncounted before its drop burst runs, so its freed slot
                // counts toward the global cap in that burst.
                _liveCount--;
                if (e.Drop != null)
                {
                    // Spawn the drop at the particle's death position.
                    DropBurst(e.Drop, e.AttachPosition ? originPx + p.PosPx : p.PosPx);
                }
                continue;
            }

            // Local modifiers run before integration, so a value they set this frame already moves
            // the particle this frame.
            foreach (var mod in e.Modifiers)
            {
                if (mod.Scope == ModScope.Local)
                {
                    EvaluateLocalModifier(mod, p, dt);
                }
            }

            // MoveX/MoveY are in tiles/sec — converted once here at the sim boundary.
            var vx = (MathF.Cos(p.Angle) * p.Speed + p.MoveX) * TileSize;
            var vy = (-MathF.Sin(p.Angle) * p.Speed + p.MoveY) * TileSize;
            p.PosPx.X += vx * dt;
            p.PosPx.Y += vy * dt;

            p.Rotation += p.Spin * dt;
            // AutoRotation overwrites the spun rotation every frame, so Spin only shows while the
            // particle is at rest.
            if (e.AutoRotation && (vx != 0f || vy != 0f))
            {
                // The velocity convention matches Image.angle (0 = right, +90 = up).
                p.Rotation = MathF.Atan2(-vy, vx);
            }

            if (ClipParticle(e, p, originPx, viewRect))
            {
                // The particle is written back at its compacted index. A wrap in ClipParticle may
                // have moved it.
                list[write++] = p;
            }
            else
            {
                _liveCount--;
            }
        }
        list.RemoveRange(write, list.Count - write);
    }

    /// <summary>Out-of-world clip (Turbulenz checkParticles clip/wrap). Clip-to-screen uses the
    /// view widened by <see cref="ScreenClipMarginPx"/>; otherwise an optional clipping box in
    /// tiles around the image origin applies. Wrap teleports to the opposite edge, keeping any
    /// overshoot (reference <c>v - range * int(v/range)</c>).</summary>
    private bool ClipParticle(TParticleEmitter e, Particle p, Vector2 originPx, Rectangle viewRect)
    {
        float minX, minY, maxX, maxY;
        if (e.ClipToScreen)
        {
            minX = viewRect.Left - ScreenClipMarginPx;
            minY = viewRect.Top - ScreenClipMarginPx;
            maxX = viewRect.Right + ScreenClipMarginPx;
            maxY = viewRect.Bottom + ScreenClipMarginPx;
            if (e.AttachPosition)
            {
                // Attached particles hold offsets from the origin.
                minX -= originPx.X;
                maxX -= originPx.X;
                minY -= originPx.Y;
                maxY -= originPx.Y;
            }
        }
        else if (e.ClippingBox is Vector4 box)
        {
            // xd1/yd1..xd2/yd2 in tiles, relative to the image origin.
            minX = box.X * TileSize;
            minY = box.Y * TileSize;
            maxX = box.Z * TileSize;
            maxY = box.W * TileSize;
            if (!e.AttachPosition)
            {
                // Non-attached particles are absolute, so the box is shifted onto the current
                // origin and follows the image.
                minX += originPx.X;
                maxX += originPx.X;
                minY += originPx.Y;
                maxY += originPx.Y;
            }
        }
        else
        {
            return true;
        }

        // The bounds are inclusive.
        if (p.PosPx.X >= minX && p.PosPx.X <= maxX && p.PosPx.Y >= minY && p.PosPx.Y <= maxY)
        {
            return true;
        }

        // Only a box with positive width and height can wrap. A zero-size or inverted box falls
        // back to clipping, which also keeps WrapValue from taking % of a zero range.
        if (!e.WrapToClippingBox || maxX <= minX || maxY <= minY)
        {
            return false;
        }

        p.PosPx.X = WrapValue(p.PosPx.X, minX, maxX);
        p.PosPx.Y = WrapValue(p.PosPx.Y, minY, maxY);
        return true;
    }

    /// <summary>
    /// Wraps v into [min, max). C# % keeps the sign of the dividend, so a negative remainder is
    /// moved up by one range. With min 0 and max 100, 130 gives 30, and -10 gives -10 % 100 = -10,
    /// then 90.
    /// </summary>
    private static float WrapValue(float v, float min, float max)
    {
        var range = max - min;
        v = (v - min) % range;
        if (v < 0)
        {
            v += range;
        }
        return min + v;
    }

    private void SpawnBurst(TParticleEmitter e, Vector2 originPx)
    {
        for (var i = 0; i < e.NrOfParticles; i++)
        {
            // Caps checked per particle.
            if (e.Particles.Count >= e.MaxParticles || _liveCount >= GlobalParticleCap)
            {
                return;
            }
            SpawnParticle(e, originPx, e.AttachPosition);
        }
    }

    private void DropBurst(TParticleEmitter drop, Vector2 deathPosPx)
    {
        for (var i = 0; i < drop.NrOfParticles; i++)
        {
            if (drop.Particles.Count >= drop.MaxParticles || _liveCount >= GlobalParticleCap)
            {
                return;
            }
            SpawnParticle(drop, deathPosPx, attach: false);
        }
    }

    private void SpawnParticle(TParticleEmitter e, Vector2 basePx, bool attach)
    {
        // New particles start as a copy of the emitter's template.
        var t = e.Template;
        var particle = new Particle
        {
            // Template position is in tiles relative to the emitter origin.
            PosPx = (attach ? Vector2.Zero : basePx) + new Vector2(t.X, t.Y) * TileSize,
            Lifetime = t.Lifetime,
            Angle = t.Angle,
            Speed = t.Speed,
            MoveX = t.MoveX,
            MoveY = t.MoveY,
            Rotation = t.Rotation,
            Spin = t.Spin,
            Zoom = t.Zoom,
            StretchX = t.StretchX,
            StretchY = t.StretchY,
            Red = t.Red,
            Green = t.Green,
            Blue = t.Blue,
            Alpha = t.Alpha,
            Mode = t.Mode,
            ImageName = t.Image,
            IsLight = t.DrawAsLight,
            LightColor = t.Light.Color,
            LightIntensity = t.Light.Intensity,
            LightRadius = t.Light.Radius,
            LightShape = t.Light.Shape,
            LightDir = t.Light.Dir,
            LightArc = t.Light.Arc,
            LightMode = t.Light.Mode
        };
        // NextStateSlot counts every local Once/Impulse modifier ever added. RemoveModifiers
        // leaves it as is, so slots are never reused. Each new particle gets one NaN slot per
        // modifier.
        if (e.NextStateSlot > 0)
        {
            // Per-particle modifier fired-times; NaN means "not fired yet".
            particle.ModState = new float[e.NextStateSlot];
            Array.Fill(particle.ModState, float.NaN);
        }
        e.Particles.Add(particle);
        e.EmittedTotal++;
        _liveCount++;
    }

    // ---------------------------------------------------------------------
    // Modifiers
    // ---------------------------------------------------------------------

    private void EvaluateLocalModifier(Modifier m, Particle p, float dt)
    {
        switch (m.Schedule)
        {
            case ModSchedule.Once:
            {
                // Once fires on the first frame the particle's age reaches RangeMin. Any non-NaN
                // state marks it as done.
                if (!float.IsNaN(GetState(p, m.StateSlot)) || p.Age < m.RangeMin)
                {
                    return;
                }
                foreach (var entry in m.Entries)
                {
                    SetVar(p, entry.Var, ApplyOp(GetVar(p, entry.Var), entry.Op, Rand(entry.Min, entry.Max)));
                }
                SetState(p, m.StateSlot, 1f);
                return;
            }
            case ModSchedule.Impulse:
            {
                // Fired-times are anchored to the particle's own age.
                var next = GetState(p, m.StateSlot);
                if (float.IsNaN(next))
                {
                    // The first impulse comes one random interval after the modifier first sees
                    // the particle, not at age zero.
                    next = p.Age + ImpulseInterval(m);
                }
                // A long frame can fire several impulses. ImpulseInterval is never below MinDelay,
                // so the loop always ends. Every impulse draws a fresh random value for each
                // entry.
                while (p.Age >= next)
                {
                    foreach (var entry in m.Entries)
                    {
                        SetVar(p, entry.Var, ApplyOp(GetVar(p, entry.Var), entry.Op, Rand(entry.Min, entry.Max)));
                    }
                    next += ImpulseInterval(m);
                }
                SetState(p, m.StateSlot, next);
                return;
            }
            case ModSchedule.Range:
            {
                if (p.Age < m.RangeMin)
                {
                    return;
                }
                // Replace writes the interpolated value every frame, so after RangeMax it holds
                // entry.Max. Any other op is added as a per-second rate, and only inside the
                // window. For example, Min 0 and Max 2 over 0 to 1 s add about 1 in total.
                var t = RangeT(m, p.Age);
                foreach (var entry in m.Entries)
                {
                    var value = MathHelper.Lerp(entry.Min, entry.Max, t);
                    if (entry.Op == ModOp.Replace)
                    {
                        SetVar(p, entry.Var, value);
                    }
                    else if (p.Age <= m.RangeMax)
                    {
                        SetVar(p, entry.Var, GetVar(p, entry.Var) + value * dt);
                    }
                }
                return;
            }
        }
    }

    /// <summary>Global/emit-scope modifiers: the clock is the emitter's age; Once/Impulse
    /// fired-times persist in the modifier. Emit scope changes the template, global scope
    /// every live particle.</summary>
    private void EvaluateEmitterClockModifier(TParticleEmitter e, Modifier m, float dt)
    {
        switch (m.Schedule)
        {
            case ModSchedule.Once:
            {
                // Fired and NextFire live on the modifier, so emit and global modifiers run on the
                // emitter's clock whether or not any particles exist.
                if (m.Fired || e.Age < m.RangeMin)
                {
                    return;
                }
                m.Fired = true;
                FireEmitterEntries(e, m);
                return;
            }
            case ModSchedule.Impulse:
            {
                if (float.IsNaN(m.NextFire))
                {
                    m.NextFire = e.Age + ImpulseInterval(m);
                }
                while (e.Age >= m.NextFire)
                {
                    FireEmitterEntries(e, m);
                    m.NextFire += ImpulseInterval(m);
                }
                return;
            }
            case ModSchedule.Range:
            {
                if (e.Age < m.RangeMin)
                {
                    return;
                }
                var t = RangeT(m, e.Age);
                foreach (var entry in m.Entries)
                {
                    var value = MathHelper.Lerp(entry.Min, entry.Max, t);
                    var additive = entry.Op != ModOp.Replace;
                    // Same rules as for local modifiers: non-Replace entries stop after RangeMax,
                    // and Replace keeps writing the end value.
                    if (additive && e.Age > m.RangeMax)
                    {
                        continue;
                    }
                    // Emit scope edits the template, so only particles spawned afterwards see the
                    // change. Global scope edits every live particle.
                    if (m.Scope == ModScope.Emit)
                    {
                        var proto = e.Template;
                        SetVar(proto, entry.Var, additive ? GetVar(proto, entry.Var) + value * dt : value);
                    }
                    else
                    {
                        foreach (var p in e.Particles)
                        {
                            SetVar(p, entry.Var, additive ? GetVar(p, entry.Var) + value * dt : value);
                        }
                    }
                }
                return;
            }
        }
    }

    private void FireEmitterEntries(TParticleEmitter e, Modifier m)
    {
        foreach (var entry in m.Entries)
        {
            // One random value per entry is shared by every particle in a global fire, so they all
            // change together.
            var value = Rand(entry.Min, entry.Max);
            if (m.Scope == ModScope.Emit)
            {
                var proto = e.Template;
                SetVar(proto, entry.Var, ApplyOp(GetVar(proto, entry.Var), entry.Op, value));
            }
            else
            {
                foreach (var p in e.Particles)
                {
                    SetVar(p, entry.Var, ApplyOp(GetVar(p, entry.Var), entry.Op, value));
                }
            }
        }
    }

    private static float ApplyOp(float current, ModOp op, float value) => op switch
    {
        ModOp.Replace => value,
        ModOp.Add => current + value,
        _ => current * value
    };

    private static float RangeT(Modifier m, float clock)
    {
        // A zero or inverted range gives t = 1, so the value jumps straight to Max once the clock
        // reaches RangeMin.
        if (m.RangeMax <= m.RangeMin)
        {
            return 1f;
        }
        // Example: RangeMin 1, RangeMax 3 and clock 2 give t = 0.5.
        return Math.Clamp((clock - m.RangeMin) / (m.RangeMax - m.RangeMin), 0f, 1f);
    }

    /// <summary>Impulse interval: random within the modifier's range, never below
    /// <see cref="MinDelay"/>.</summary>
    private float ImpulseInterval(Modifier m) => MathF.Max(MinDelay, Rand(m.RangeMin, m.RangeMax));

    private float Rand(float min, float max)
    {
        // Reversed bounds are swapped, so the order in which a script gives min and max doesn't
        // matter.
        if (max < min)
        {
            (min, max) = (max, min);
        }
        return min + (float)_random.NextDouble() * (max - min);
    }

    private static float GetState(Particle p, int slot)
        => (uint)slot < (uint)p.ModState.Length ? p.ModState[slot] : float.NaN;

    private static void SetState(Particle p, int slot, float value)
    {
        if (slot < 0)
        {
            return;
        }
        // Particles spawned before a modifier was added have a shorter array. Growing it fills the
        // gap with NaN, so those slots still read as not fired. The target slot itself is written
        // just below.
        if (slot >= p.ModState.Length)
        {
            var oldLength = p.ModState.Length; // NaN-fill slots that never existed below us
            Array.Resize(ref p.ModState, slot + 1);
            for (var i = oldLength; i < slot; i++)
            {
                p.ModState[i] = float.NaN;
            }
        }
        p.ModState[slot] = value;
    }

    /// <summary>
    /// Modifier X and Y are in tiles while positions are stored in pixels. For attached particles
    /// they are offsets from the origin, not absolute positions.
    /// </summary>
    private static float GetVar(Particle p, ModVar v) => v switch
    {
        ModVar.X => p.PosPx.X / TileSize,
        ModVar.Y => p.PosPx.Y / TileSize,
        ModVar.MoveX => p.MoveX,
        ModVar.MoveY => p.MoveY,
        ModVar.Angle => p.Angle,
        ModVar.Speed => p.Speed,
        ModVar.Rotation => p.Rotation,
        ModVar.Spin => p.Spin,
        ModVar.StretchX => p.StretchX,
        ModVar.StretchY => p.StretchY,
        ModVar.Red => p.Red,
        ModVar.Green => p.Green,
        ModVar.Blue => p.Blue,
        ModVar.Alpha => p.Alpha,
        ModVar.LightIntensity => p.LightIntensity,
        ModVar.LightRadius => p.LightRadius,
        ModVar.LightDir => p.LightDir,
        ModVar.LightArc => p.LightArc,
        _ => p.Zoom
    };

    private static void SetVar(Particle p, ModVar v, float value)
    {
        switch (v)
        {
            case ModVar.X: p.PosPx.X = value * TileSize; break;
            case ModVar.Y: p.PosPx.Y = value * TileSize; break;
            case ModVar.MoveX: p.MoveX = value; break;
            case ModVar.MoveY: p.MoveY = value; break;
            case ModVar.Angle: p.Angle = value; break;
            case ModVar.Speed: p.Speed = value; break;
            case ModVar.Rotation: p.Rotation = value; break;
            case ModVar.Spin: p.Spin = value; break;
            case ModVar.StretchX: p.StretchX = value; break;
            case ModVar.StretchY: p.StretchY = value; break;
            case ModVar.Red: p.Red = value; break;
            case ModVar.Green: p.Green = value; break;
            case ModVar.Blue: p.Blue = value; break;
            case ModVar.Alpha: p.Alpha = value; break;
            case ModVar.Zoom: p.Zoom = value; break;
            // Light values are clamped whenever a modifier writes them: intensity 0 to 10, radius
            // 0 to 48 tiles, arc 1 to 360 degrees.
            case ModVar.LightIntensity: p.LightIntensity = Math.Clamp(value, 0f, 10f); break;
            case ModVar.LightRadius: p.LightRadius = Math.Clamp(value, 0f, 48f); break;
            case ModVar.LightDir: p.LightDir = value; break;
            case ModVar.LightArc: p.LightArc = Math.Clamp(value, 1f, 360f); break;
        }
    }

    private static float GetVar(ParticleTemplate t, ModVar v) => v switch
    {
        ModVar.X => t.X,
        ModVar.Y => t.Y,
        ModVar.MoveX => t.MoveX,
        ModVar.MoveY => t.MoveY,
        ModVar.Angle => t.Angle,
        ModVar.Speed => t.Speed,
        ModVar.Rotation => t.Rotation,
        ModVar.Spin => t.Spin,
        ModVar.StretchX => t.StretchX,
        ModVar.StretchY => t.StretchY,
        ModVar.Red => t.Red,
        ModVar.Green => t.Green,
        ModVar.Blue => t.Blue,
        ModVar.Alpha => t.Alpha,
        ModVar.LightIntensity => t.Light.Intensity,
        ModVar.LightRadius => t.Light.Radius,
        ModVar.LightDir => t.Light.Dir,
        ModVar.LightArc => t.Light.Arc,
        _ => t.Zoom
    };

    private static void SetVar(ParticleTemplate t, ModVar v, float value)
    {
        switch (v)
        {
            // Template X and Y are already in tiles, so no TileSize conversion is needed here.
            case ModVar.X: t.X = value; break;
            case ModVar.Y: t.Y = value; break;
            case ModVar.MoveX: t.MoveX = value; break;
            case ModVar.MoveY: t.MoveY = value; break;
            case ModVar.Angle: t.Angle = value; break;
            case ModVar.Speed: t.Speed = value; break;
            case ModVar.Rotation: t.Rotation = value; break;
            case ModVar.Spin: t.Spin = value; break;
            case ModVar.StretchX: t.StretchX = value; break;
            case ModVar.StretchY: t.StretchY = value; break;
            case ModVar.Red: t.Red = value; break;
            case ModVar.Green: t.Green = value; break;
            case ModVar.Blue: t.Blue = value; break;
            case ModVar.Alpha: t.Alpha = value; break;
            case ModVar.Zoom: t.Zoom = value; break;
            // Same clamps as the particle setter, so template and particle light values stay in
            // one range.
            case ModVar.LightIntensity: t.Light.Intensity = Math.Clamp(value, 0f, 10f); break;
            case ModVar.LightRadius: t.Light.Radius = Math.Clamp(value, 0f, 48f); break;
            case ModVar.LightDir: t.Light.Dir = value; break;
            case ModVar.LightArc: t.Light.Arc = Math.Clamp(value, 1f, 360f); break;
        }
    }

    #endregion

    #region Lights + rendering

    /// <summary>Contributes every live light particle near the view to the lightmap.
    /// Intensity is scaled by alpha, radius by the particle's zoom, and the colour is tinted
    /// by the particle's red/green/blue. At most <see cref="MaxParticleLights"/> lights are
    /// added per frame.</summary>
    public void CollectLights(List<GClient.Rendering.LightingSystem.LightSource> into,
        Rectangle viewRectPx)
    {
        if (_emitters.Count == 0)
        {
            return;
        }

        // One budget covers all emitters in (owner, id) order. Once it runs out, lights of later
        // emitters are dropped for that frame.
        var budget = MaxParticleLights;
        foreach (var emitter in _emitters.Values)
        {
            CollectEmitterLights(into, emitter, viewRectPx, ref budget);
            if (emitter.Drop != null)
            {
                CollectEmitterLights(into, emitter.Drop, viewRectPx, ref budget);
            }
            // Checked only after both the emitter and its drop have contributed.
            if (budget <= 0)
            {
                return;
            }
        }
    }

    private static void CollectEmitterLights(List<GClient.Rendering.LightingSystem.LightSource> into,
        TParticleEmitter e,
        Rectangle viewRectPx, ref int budget)
    {
        if (budget <= 0 || e.Particles.Count == 0)
        {
            return;
        }

        // Uses the origin stored by the last update instead of querying the image, so lights sit
        // where the particles were simulated.
        var parentPx = e.LastOriginPx + e.EmissionOffset * TileSize;
        foreach (var p in e.Particles)
        {
            if (!p.IsLight)
            {
                continue;
            }
            // Alpha fades the light together with the sprite. A fully transparent or zero-zoom
            // particle adds no light.
            var intensity = p.LightIntensity * Math.Clamp(p.Alpha, 0f, 1f);
            var radius = MathF.Min(p.LightRadius * MathF.Abs(p.Zoom), 48f);
            if (intensity <= 0f || radius <= 0f)
            {
                continue;
            }

            var posPx = e.AttachPosition ? parentPx + p.PosPx : p.PosPx;
            // The cull margin grows with the light's radius. Radius 4 gives (4 + 12) * 16 = 256 px
            // beyond each view edge.
            var cullRadiusPx = (radius + LightGridMarginTiles) * TileSize;
            if (posPx.X < viewRectPx.Left - cullRadiusPx || posPx.X > viewRectPx.Right + cullRadiusPx ||
                posPx.Y < viewRectPx.Top - cullRadiusPx || posPx.Y > viewRectPx.Bottom + cullRadiusPx)
            {
                continue;
            }

            var color = p.LightColor * new Vector3(Math.Clamp(p.Red, 0f, 1f), Math.Clamp(p.Green, 0f, 1f), Math.Clamp(p.Blue, 0f, 1f));
            // The lighting pass takes tile coordinates and radians, hence the division by TileSize
            // and the degree conversions.
            into.Add(new GClient.Rendering.LightingSystem.LightSource(posPx / TileSize, color, intensity, radius,
                p.LightShape, MathHelper.ToRadians(p.LightDir), MathHelper.ToRadians(p.LightArc), p.LightMode));
            // Once the budget reaches zero, the remaining particles of this emitter are skipped.
            if (--budget <= 0)
            {
                return;
            }
        }
    }

    public void Draw(SpriteBatch spriteBatch, Matrix worldTransform, Rectangle viewRectPx)
    {
        if (_emitters.Count == 0)
        {
            return;
        }

        // Assumes the caller has the batch open with AlphaBlend. The tracked state is reset to
        // match before any particle switches it.
        _activeBlend = BlendState.AlphaBlend;
        foreach (var emitter in _emitters.Values)
        {
            DrawEmitter(spriteBatch, worldTransform, emitter);
            if (emitter.Drop != null)
            {
                DrawEmitter(spriteBatch, worldTransform, emitter.Drop);
            }
        }
        // Leave the shared batch in a standard state for whatever renders next.
        if (_activeBlend != BlendState.AlphaBlend)
        {
            SwitchBlend(spriteBatch, BlendState.AlphaBlend, worldTransform);
        }
    }

    private void DrawEmitter(SpriteBatch spriteBatch, Matrix worldTransform, TParticleEmitter e)
    {
        var particles = e.Particles;
        if (particles.Count == 0)
        {
            return;
        }
        // The stored origin is used so that drawing never queries the image manager.
        var originPx = e.LastOriginPx + e.EmissionOffset * TileSize;

        if (e.FirstInFront)
        {
            // Paint newest first so the oldest particles end up on top.
            for (var i = particles.Count - 1; i >= 0; i--)
            {
                DrawParticle(spriteBatch, worldTransform, e, particles[i], originPx);
            }
        }
        else
        {
            for (var i = 0; i < particles.Count; i++)
            {
                DrawParticle(spriteBatch, worldTransform, e, particles[i], originPx);
            }
        }
    }

    private void DrawParticle(SpriteBatch spriteBatch, Matrix worldTransform,
        TParticleEmitter e, Particle p, Vector2 originPx)
    {
        var alpha = Math.Clamp(p.Alpha, 0f, 1f);
        if (alpha <= 0f)
        {
            return;
        }

        // A missing image draws nothing; a blank placeholder would pop in when the load completes.
        Texture2D texture = null;
        // An empty ImageName means a coloured square. A named image that hasn't loaded yet skips
        // the particle.
        if (p.ImageName.Length > 0 && !_textures.TryGetValue(p.ImageName, out texture))
        {
            return;
        }

        // Image-less light particles only contribute light.
        if (texture == null && p.IsLight)
        {
            return;
        }

        var blend = BlendFor(p.Mode);
        if (blend != _activeBlend)
        {
            SwitchBlend(spriteBatch, blend, worldTransform);
        }

        var posPx = e.AttachPosition ? originPx + p.PosPx : p.PosPx;

        // Color's float constructor clamps each channel to 0..1. Multiplying by alpha scales all
        // four channels, giving the premultiplied colour that AlphaBlend expects.
        var color = new Color(p.Red, p.Green, p.Blue) * alpha;

        var size = new Vector2(p.Zoom * p.StretchX, p.Zoom * p.StretchY);
        if (texture == null)
        {
            // Colored-square particle (no image).
            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);
            // The 1x1 pixel is centred by a half-pixel origin and scaled to zoom times one tile,
            // so zoom 1 draws a 16 px square. Textured particles use their native size times zoom.
            // Rotation is negated because the script angle runs counter-clockwise and SpriteBatch
            // rotates clockwise.
            spriteBatch.Draw(_pixel, posPx, null, color, -p.Rotation, new Vector2(0.5f, 0.5f), size * TileSize,
                SpriteEffects.None, 0f);
        }
        else
        {
            spriteBatch.Draw(texture, posPx, null, color, -p.Rotation,
                new Vector2(texture.Width / 2f, texture.Height / 2f), size, SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Mode 2 takes the destination minus the source times source alpha and leaves destination
    /// alpha unchanged, which darkens what lies beneath.
    /// </summary>
    private BlendState BlendFor(int mode) => mode switch
    {
        // Other modes draw as normal alpha.
        0 => BlendState.Additive,
        2 => _subtractBlend ??= new BlendState
        {
            ColorBlendFunction = BlendFunction.ReverseSubtract,
            ColorSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.One,
            AlphaBlendFunction = BlendFunction.ReverseSubtract,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.One
        },
        _ => BlendState.AlphaBlend
    };

    private void SwitchBlend(SpriteBatch spriteBatch, BlendState blend, Matrix worldTransform)
    {
        // Assumes the batch is currently begun. Ending it flushes the particles queued under the
        // previous blend.
        spriteBatch.End();
        // PointClamp throughout: particles are pixel art and must not blur.
        spriteBatch.Begin(SpriteSortMode.Deferred, blend, SamplerState.PointClamp,
            transformMatrix: worldTransform);
        _activeBlend = blend;
    }

    private static Texture2D CreatePixel(GraphicsDevice device)
    {
        var pixel = new Texture2D(device, 1, 1);
        pixel.SetData(new[] { Color.White });
        return pixel;
    }

    #endregion

    #region Helpers

    /// <summary>Looks up (or, with <paramref name="create"/>, creates) the emitter for
    /// (owner, id) and optionally its drop-particle prototype via the pointer-style
    /// <paramref name="path"/> ("" or "drop"). Null when the path doesn't resolve.</summary>
    private TParticleEmitter Resolve(string owner, int id, string path, bool create)
    {
        if (!_emitters.TryGetValue((owner, id), out var emitter))
        {
            if (!create)
            {
                return null;
            }
            emitter = new TParticleEmitter();
            if (_images.TryGetImagePosition(owner, id, out var position))
            {
                // Spawns before the first update (emit burst, ptc_read on a fresh object)
                // come from the image's current place, not tile zero.
                emitter.LastOriginPx = position;
            }
            // Stored before the path is checked, so an unknown path with create still leaves an
            // empty emitter registered.
            _emitters[(owner, id)] = emitter;
        }
        else if (create && emitter.Stopped)
        {
            // Reusing an emitter id whose previous owner image was destroyed restarts it.
            RemoveEmitter((owner, id));
            // The fresh emitter is not stopped, so the recursive call takes the create branch once
            // and returns.
            return Resolve(owner, id, path, true);
        }

        if (path.Length == 0)
        {
            return emitter;
        }

        if (path == "drop")
        {
            // Without create, a missing drop prototype yields null.
            return create ? (emitter.Drop ??= new TParticleEmitter()) : emitter.Drop;
        }
        return null;
    }

    private void RemoveEmitter((string, int) key)
    {
        if (_emitters.Remove(key, out var e))
        {
            // Subtracts both the emitter's and its drop's particles, keeping _liveCount in step.
            _liveCount -= LiveCountOf(e);
        }
    }

    private static int LiveCountOf(TParticleEmitter e) => e.Particles.Count + (e.Drop?.Particles.Count ?? 0);

    /// <summary>Image camera position plus the emission offset. Stopped emitters
    /// keep their last known position.</summary>
    private Vector2 OriginPx(string owner, int id, TParticleEmitter e)
    {
        // A stopped emitter keeps its last origin, so its remaining particles and clip box stay
        // where the image was destroyed.
        if (!e.Stopped && _images.TryGetImagePosition(owner, id, out var position))
        {
            e.LastOriginPx = position;
        }
        // EmissionOffset is in tiles: an offset of (1, -0.5) moves the origin 16 px right and 8 px
        // up.
        return e.LastOriginPx + e.EmissionOffset * TileSize;
    }

    private static string PathSuffix(string path) => path.Length > 0 ? "." + path : "";

    /// <summary>Applies one ptc_set JSON prop to the emitter or, for isDrop prototypes,
    /// its drop prototype. Emitter-only props are ignored on "drop" sets (Turbulenz).</summary>
    private void ApplyEmitterProp(TParticleEmitter e, string prop, JsonElement value, bool isDrop)
    {
        switch (prop)
        {
            case "delaymin":
                // Both delays are floored at MinDelay. If min ends up above max, Rand swaps them.
                e.DelayMin = ClampLog(prop, value.GetSingle(), MinDelay, float.MaxValue);
                break;
            case "delaymax":
                e.DelayMax = ClampLog(prop, value.GetSingle(), MinDelay, float.MaxValue);
                break;
            case "nrofparticles":
                // The clamped value is truncated toward zero, so 2.7 becomes 2 particles.
                e.NrOfParticles = (int)ClampLog(prop, value.GetSingle(), 0f, MaxNrOfParticles);
                break;
            case "maxparticles":
                e.MaxParticles = (int)ClampLog(prop, value.GetSingle(), 0f, MaxMaxParticles);
                break;
            case "emitautomatically":
                e.EmitAutomatically = value.GetBoolean();
                break;
            case "isfrozen":
                e.IsFrozen = value.GetBoolean();
                break;
            case "continueafterdestroy":
                e.ContinueAfterDestroy = value.GetBoolean();
                break;
            case "firstinfront":
                e.FirstInFront = value.GetBoolean();
                break;
            case "autorotation":
                e.AutoRotation = value.GetBoolean();
                break;
            case "cliptoscreen":
                e.ClipToScreen = value.GetBoolean();
                break;
            case "wraptoclippingbox":
                e.WrapToClippingBox = value.GetBoolean();
                break;
            case "attachposition":
                if (!isDrop)
                {
                    // Drop prototypes ignore this (Turbulenz: drop attachPosition is always false).
                    e.AttachPosition = value.GetBoolean();
                }
                break;
            case "particle":
                foreach (var entry in value.EnumerateObject())
                {
                    ApplyTemplateProp(e.Template, entry.Name, entry.Value);
                }
                break;
            case "emissionoffset":
            {
                // Only the named components change. An omitted xd or yd keeps its current value.
                var offset = e.EmissionOffset;
                foreach (var entry in value.EnumerateObject())
                {
                    switch (entry.Name)
                    {
                        case "xd": offset.X = (float)entry.Value.GetDouble(); break;
                        case "yd": offset.Y = (float)entry.Value.GetDouble(); break;
                    }
                }
                e.EmissionOffset = offset;
                break;
            }
            case "clippingbox":
            {
                // The first clippingbox set starts from a zero box, so corners it doesn't name
                // stay at 0 tiles. Setting any corner turns box clipping on.
                var box = e.ClippingBox ?? Vector4.Zero;
                foreach (var entry in value.EnumerateObject())
                {
                    switch (entry.Name)
                    {
                        case "xd1": box.X = (float)entry.Value.GetDouble(); break;
                        case "yd1": box.Y = (float)entry.Value.GetDouble(); break;
                        case "xd2": box.Z = (float)entry.Value.GetDouble(); break;
                        case "yd2": box.W = (float)entry.Value.GetDouble(); break;
                    }
                }
                e.ClippingBox = box;
                break;
            }
        }
    }

    private void ApplyTemplateProp(ParticleTemplate t, string prop, JsonElement value)
    {
        switch (prop)
        {
            case "x": t.X = (float)value.GetDouble(); break;
            case "y": t.Y = (float)value.GetDouble(); break;
            case "movex": t.MoveX = (float)value.GetDouble(); break;
            case "movey": t.MoveY = (float)value.GetDouble(); break;
            case "angle": t.Angle = (float)value.GetDouble(); break;
            case "speed": t.Speed = (float)value.GetDouble(); break;
            case "spin": t.Spin = (float)value.GetDouble(); break;
            case "rotation": t.Rotation = (float)value.GetDouble(); break;
            // Clamped to 0..60 s. A lifetime of 0 dies in its first update.
            case "lifetime": t.Lifetime = ClampLog(prop, (float)value.GetDouble(), 0f, MaxLifetime); break;
            case "alpha": t.Alpha = (float)value.GetDouble(); break;
            case "zoom": t.Zoom = (float)value.GetDouble(); break;
            case "stretchx": t.StretchX = (float)value.GetDouble(); break;
            case "stretchy": t.StretchY = (float)value.GetDouble(); break;
            case "red": t.Red = (float)value.GetDouble(); break;
            case "green": t.Green = (float)value.GetDouble(); break;
            case "blue": t.Blue = (float)value.GetDouble(); break;
            // Fractional modes are truncated, so 2.9 becomes 2.
            case "mode": t.Mode = (int)value.GetDouble(); break;
            case "drawaslight": t.DrawAsLight = value.GetBoolean(); break;
            case "image":
                // A JSON null becomes "", which draws a coloured square.
                t.Image = value.GetString() ?? "";
                RequestTexture(t.Image);
                break;
            default:
                // The per-particle light variables (shared with light images).
                t.Light.TryApply(prop, value, "ptc");
                break;
        }
    }

    private static float ClampLog(string prop, float value, float min, float max)
    {
        var clamped = Math.Clamp(value, min, max);
        if (clamped != value)
        {
            Console.WriteLine($"[ptc] {prop} {value} clamped to {clamped}.");
        }
        return clamped;
    }

    /// <summary>First reference of an asset triggers an asynchronous load through the asset
    /// resolver; particles using it draw nothing until the texture arrives. A failed load is
    /// logged and may be requested again.</summary>
    private void RequestTexture(string assetName)
    {
        // _requestedTextures.Add returns false for a name already requested, so each asset is
        // requested at most once until a load fails.
        if (assetName.Length == 0 || _textures.ContainsKey(assetName) || !_requestedTextures.Add(assetName))
        {
            return;
        }
        _resolveAsset(assetName, path =>
        {
            // A null path means the resolver found nothing. The second check keeps an already
            // loaded texture from being replaced.
            if (path == null || _textures.ContainsKey(assetName))
            {
                return;
            }
            try
            {
                _textures[assetName] = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ptc] '{assetName}' failed to load: {ex.Message}");
                // Dropping the name from the request set lets the next image set try the load
                // again.
                _requestedTextures.Remove(assetName);
            }
        });
    }

    #endregion
}
