/*
 * Keeps a static index of tank actors by actor id, plus a list in registration order, and raises
 * events when a tank enters or leaves. Register replaces a different live tank already holding the
 * same id: it unregisters that tank and destroys its object unless it is the local human.
 * Unregister removes the id entry only if it still points at that tank, so a replacement survives.
 * LocalPlayer follows the last local human registered and is cleared when that tank leaves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    public static class ActorRegistry
    {
        public static event System.Action<TankActor> Registered;
        public static event System.Action<TankActor> Unregistered;

        public static IReadOnlyList<TankActor> All => s_All;
        public static TankActor LocalPlayer { get; private set; }

        public static TankActor Get(int actorId)
        {
            // Returns null both for unknown ids and for entries whose Unity object has already
            // been destroyed.
            return s_ById.TryGetValue(actorId, out var tank) && tank != null ? tank : null;
        }

        internal static void Register(TankActor tank)
        {
            if (s_ById.TryGetValue(tank.ActorId, out var existing) && existing != null && existing != tank)
            {
                Debug.LogWarning($"[WeTank] Actor id {tank.ActorId} registered twice; replacing {existing.name} with {tank.name}");
                Unregister(existing);
                if (!existing.IsLocalHuman)
                {
                    existing.InputSource = null;
                    existing.gameObject.SetActive(false);
                    Object.Destroy(existing.gameObject);
                }
            }

            s_ById[tank.ActorId] = tank;
            if (!s_All.Contains(tank)) s_All.Add(tank);
            if (tank.IsLocalHuman) LocalPlayer = tank;
            Registered?.Invoke(tank);
        }

        internal static void Unregister(TankActor tank)
        {
            if (s_ById.TryGetValue(tank.ActorId, out var found) && found == tank)
                s_ById.Remove(tank.ActorId);

            if (s_All.Remove(tank))
            {
                if (LocalPlayer == tank) LocalPlayer = null;
                Unregistered?.Invoke(tank);
            }
        }

        static readonly Dictionary<int, TankActor> s_ById = new Dictionary<int, TankActor>();
        static readonly List<TankActor> s_All = new List<TankActor>();
    }
}
