using RoR2;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;

namespace RiskHub;

// The hub is a no-combat sanctum: stage ambience must not leak into it.
// Cleanup runs once on entering a hub; the suppressed ambience is enabled
// again when the hub changes or this component goes away.
public sealed class HubAudio : MonoBehaviour
{
    private HubWorld room;
    private readonly List<AkAmbient> quiet = new List<AkAmbient>();

    public int CleanupCount { get; private set; }
    public int SuppressedAmbientCount => quiet.Count;

    private void Update()
    {
        var current = Plugin.Active ? Plugin.Instance.room : null;
        // Cleanup runs only when the hub room changes, not every frame. References are compared,
        // because a room destroyed by the teardown already equals null.
        if (ReferenceEquals(current, room))
        {
            return;
        }
        // Ambience suppressed for the previous room is re-enabled before the new room is handled.
        Restore();
        room = current;
        if (room)
        {
            Clean();
        }
    }

    private void Clean()
    {
        foreach (AkAmbient ambient in Object.FindObjectsOfType<AkAmbient>())
        {
            // Ambients that are already disabled are skipped so Restore never enables them;
            // objects without a valid scene are also skipped.
            if (!ambient.enabled || !ambient.gameObject.scene.IsValid())
            {
                continue;
            }
            // 150 ms fade-out before the ambient is disabled.
            ambient.Stop(150);
            ambient.enabled = false;
            quiet.Add(ambient);
        }
        // Stop all sound, then restart the music controller's current track
        // when there is one.
        MusicTrackDef currentTrack = MusicController.Instance
            ? (MusicTrackDef)Plugin.Get(MusicController.Instance, "_currentTrack") : null;
        AkSoundEngine.StopAll();
        if (currentTrack)
        {
            currentTrack.Play();
        }
        CleanupCount++;
    }

    private void Restore()
    {
        foreach (AkAmbient ambient in quiet)
        {
            if (ambient)
            {
                ambient.enabled = true;
            }
        }
        quiet.Clear();
    }

    private void OnDestroy()
    {
        Restore();
    }
}
