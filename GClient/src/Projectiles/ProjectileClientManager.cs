/*
 * Keeps a local copy of server-announced projectiles, keyed by projectile id, and moves and
 * animates them between packets. HandleAdd builds an entity only when the context predicate
 * accepts the packet's level. Update moves each entity until it would touch a wall or its lifetime
 * runs out, then freezes it in place while its animation keeps playing. HandleStop removes the
 * entity and passes the stop position or hit to the weapon script runtime. Clear drops everything
 * without firing any script action.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Xna.Framework;
using GClient.Animations;
using GClient.Audio;
using GClient.Scripting;
using RalmeRen.Networking.Packets;

namespace GClient.Projectiles;

public sealed class ProjectileClientManager
{
    /// <summary>
    /// Half the side of the square wall-collision box, so each projectile is tested as a 0.5 by 0.5
    /// box around its center.
    /// </summary>
    const float HalfSize = 0.25f;

    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private readonly WeaponRuntime _runtime;
    private readonly Func<string, bool> _acceptsContext;
    private readonly Func<double, double, double, double, bool> _onWall;
    private readonly Func<uint> _localPlayerId;

    private readonly Dictionary<uint, ProjectileEntity> _projectiles = new();

    public ProjectileClientManager(GanManager gans, SoundManager sounds, WeaponRuntime runtime, Func<string, bool> acceptsContext, Func<double, double, double, double, bool> onWall, Func<uint> localPlayerId)
    {
        _gans = gans;
        _sounds = sounds;
        _runtime = runtime;
        _acceptsContext = acceptsContext;
        _onWall = onWall;
        _localPlayerId = localPlayerId;
    }

    public void HandleAdd(ProjectileAddPacket add)
    {
        if (!_acceptsContext(add.LevelName)) return;

        (float vx, float vy) = RalmeRen.Players.ProjectileMath.VelocityFor(add.Angle, add.Speed);

        // An empty DataJson becomes the JSON literal null, so the arrays HandleStop builds around
        // it stay valid JSON. A repeated id replaces the earlier entity.
        ProjectileEntity projectile = new ProjectileEntity(add.ProjectileId, add.Angle)
        {
            Center = new Vector2(add.X, add.Y),
            Velocity = new Vector2(vx, vy),
            Remaining = add.Lifetime,
            DataJson = add.DataJson.Length > 0 ? add.DataJson : "null"
        };

        projectile.Animation.SetAni(add.Gan);
        _projectiles[add.ProjectileId] = projectile;
    }

    public void HandleStop(ProjectileStopPacket stop)
    {
        // A stop for an id that was never added, was already stopped or was cleared does nothing.
        // A reason not matched below only removes the entity.
        if (!_projectiles.Remove(stop.ProjectileId, out ProjectileEntity? projectile)) return;

        string dataJson = projectile.DataJson;
        switch (stop.Reason)
        {
            case ProjectileStopReason.StrikeTile:
            case ProjectileStopReason.StrikeShield:
                // Builds a three-element JSON array, for example X 3.5, Y 2 and data {"a":1} give
                // [3.5,2,{"a":1}]. The array is sent to both the unnamed group and the npc group.
                string location = $"[{JsonSerializer.Serialize(stop.X)},{JsonSerializer.Serialize(stop.Y)},{dataJson}]";
                _runtime.TriggerGroupAction("", "onShotAt", location);
                _runtime.TriggerGroupAction("npc", "onShotAt", location);
                break;

            case ProjectileStopReason.HitNpc:
                _runtime.TriggerScriptAction(WeaponRuntime.NpcScriptKey(stop.HitId), "onShot", "[" + dataJson + "]");
                break;

            case ProjectileStopReason.HitPlayer:
                // A hit on any player other than the local one triggers nothing.
                if (stop.HitId == _localPlayerId())
                {
                    _runtime.TriggerGroupAction("", "onShot", "[" + dataJson + "]");
                }
                break;
        }
    }

    public void Update(float deltaSeconds)
    {
        foreach (ProjectileEntity projectile in _projectiles.Values)
        {
            // A frozen projectile stops moving and stops losing lifetime, but it stays in the
            // dictionary and keeps animating until its stop packet arrives.
            if (!projectile.Frozen)
            {
                Vector2 next = projectile.Center + projectile.Velocity * deltaSeconds;
                // The wall test uses the next center, so a projectile that would overlap a wall
                // freezes at its last free position instead of entering the wall.
                if (_onWall(next.X - HalfSize, next.Y - HalfSize, HalfSize * 2, HalfSize * 2))
                {
                    projectile.Frozen = true;
                }
                else
                {
                    projectile.Center = next;
                    // Lifetime is spent only while moving. For example, Remaining 0.01 with a
                    // 0.016 second frame still moves once, drops to -0.006 and freezes.
                    projectile.Remaining -= deltaSeconds;
                    if (projectile.Remaining <= 0f) projectile.Frozen = true;
                }
            }

            projectile.Animation.Update(deltaSeconds, _gans, _sounds, projectile);
        }
    }

    public void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
    {
        foreach (ProjectileEntity projectile in _projectiles.Values)
        {
            projectile.Animation.Draw(spriteBatch, _gans, projectile);
        }
    }

    public void Clear()
    {
        _projectiles.Clear();
    }
}

public sealed class ProjectileEntity : ICharacterOwner
{
    public AnimationPlayer Animation { get; } = new();
    public string DataJson = "null";

    public Vector2 Center;
    public Vector2 Velocity;
    public float Remaining;
    public bool Frozen;

    public uint Id { get; }
    public RalmeRen.Players.Direction Direction { get; }

    /// <summary>
    /// The animation takes a top-left position, so the center is shifted back by half a unit on
    /// each axis.
    /// </summary>
    Vector2 ICharacterOwner.Position => Center - new Vector2(0.5f, 0.5f);
    RalmeRen.Players.Direction ICharacterOwner.Direction => Direction;
    string ICharacterOwner.Head => "";
    string ICharacterOwner.Body => "";

    public ProjectileEntity(uint id, float angle)
    {
        Id = id;
        Direction = RalmeRen.Players.ProjectileMath.DirectionFor(angle);
    }
}
