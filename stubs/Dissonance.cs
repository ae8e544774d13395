// Stand-in for the Dissonance voice chat, which cannot be had here: no voice, so no voice players join.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name;
    }

    public class DissonanceComms : MonoBehaviour
    {
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();
    }
}
