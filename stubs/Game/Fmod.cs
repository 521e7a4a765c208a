// Stand-in for FMOD for Unity (FMODUnity): an event reference names a sound, and playing one is
// counted and logged, as there is no audio here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    public struct EventReference
    {
        public string Path;
        public bool IsNull => string.IsNullOrEmpty(Path);
        public static EventReference Find(string path) => new EventReference { Path = path };
        public override string ToString() => Path ?? "";
    }

    public static class RuntimeManager
    {
        /// <summary>Every one-shot played, in order.</summary>
        public static readonly List<(string Path, Vector3 At)> Played = new();

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default)
        {
            if (eventReference.IsNull) throw new ArgumentException("Event reference is null");
            Played.Add((eventReference.Path, position));
            Console.WriteLine($"[FMOD] one-shot {eventReference.Path} at {position}");
        }
    }
}
