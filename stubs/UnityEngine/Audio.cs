// Stand-in for UnityEngine.Audio's mixer group: a named asset that audio sources point at.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
