// Stand-in for the Wwise Unity integration (global namespace): the sound engine's playing events and the ambient sound emitter.
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    static readonly Dictionary<uint, (string eventName, GameObject emitter)> playing = new Dictionary<uint, (string, GameObject)>();
    static uint lastPlayingId;

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        playing[++lastPlayingId] = (in_pszEventName, in_gameObjectID);
        return lastPlayingId;
    }

    public static bool IsPlaying(uint in_playingID) => playing.ContainsKey(in_playingID);

    // Fades are not simulated: a stopped event ends at once.
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => playing.Remove(in_playingID);

    public static void StopAll() => playing.Clear();
}

public class AkAmbient : MonoBehaviour
{
    public string eventName = string.Empty;
    public uint playingId { get; private set; }

    void OnEnable() => playingId = AkSoundEngine.PostEvent(eventName, gameObject);

    void OnDisable() => Stop(0);

    public void Stop(int _transitionDuration)
    {
        AkSoundEngine.StopPlayingID(playingId, _transitionDuration);
        playingId = 0;
    }
}
