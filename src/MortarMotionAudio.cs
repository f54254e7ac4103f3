/*
 * Sets up and drives the mortar's sounds. MortarAudioAssets.Prepare runs on the prefab: it appends
 * quieter cloned build and destruction sounds to the piece's effect lists, stores the clips and
 * mixer group of the catapult charge sound in static fields, and adds MortarMovementAudio. On each
 * instance, MortarMovementAudio measures how far two child pivots turned each frame and feeds that
 * to MortarMotionSoundEnvelope for a smoothed volume. It then crossfades two positional channels
 * playing the stored clips. If Prepare found no clips, movement audio never starts.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace MortarMod;

internal static class MortarAudioAssets
{
    /// <summary>
    /// Read by every MortarMovementAudio in Start; while null, instances stay uninitialized and
    /// silent.
    /// </summary>
    internal static AudioClip[] RotationClips;
    internal static AudioMixerGroup Mixer;

    internal static void Prepare(GameObject prefab)
    {
        Piece piece = prefab.GetComponent<Piece>();
        WearNTear durability = prefab.GetComponent<WearNTear>();
        // The existing effects are kept and the clones are appended; a clone whose source was
        // missing is null and is dropped by Append.
        piece.m_placeEffect = Append(piece.m_placeEffect,
            Sound("Mortar_PlaceWood", "sfx_build_hammer_wood", 0.65f),
            Sound("Mortar_PlaceMetal", "sfx_build_hammer_metal", 0.55f));
        durability.m_destroyedEffect = Append(durability.m_destroyedEffect,
            Sound("Mortar_BreakWood", "sfx_wood_destroyed", 0.8f),
            Sound("Mortar_BreakMetal", "sfx_sledge_iron_hit", 0.4f));

        GameObject source = PrefabManager.Instance.GetPrefab("sfx_catapult_charge");
        ZSFX sound = source ? source.GetComponentInChildren<ZSFX>(true) : null;
        AudioSource audio = sound ? sound.GetComponent<AudioSource>() : null;
        // At least one clip is required; otherwise the statics keep their previous values and a
        // warning is logged.
        if (sound && audio && sound.m_audioClips.Length > 0)
        {
            RotationClips = sound.m_audioClips;
            Mixer = audio.outputAudioMixerGroup;
        }
        else
        {
            Jotunn.Logger.LogWarning("[Mortar] Не найден звук механизма sfx_catapult_charge.");
        }
        // The check stops repeated Prepare calls from stacking a second component.
        if (!prefab.GetComponent<MortarMovementAudio>())
            prefab.AddComponent<MortarMovementAudio>();
    }

    /// <summary>
    /// Clones the named sound prefab under a new name and scales its volume range by volume. It
    /// lowers pitch (min ×0.9, max ×0.95), turns off vibration and any scifisound child, then
    /// registers and returns the clone. Returns null with a warning when the source prefab is
    /// missing.
    /// </summary>
    private static GameObject Sound(string name, string original, float volume)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(original);
        if (!source)
        {
            Jotunn.Logger.LogWarning("[Mortar] Не найден звук " + original);
            return null;
        }
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
        // Клон звука не должен трясти камеру.
        foreach (CamShaker shaker in clone.GetComponentsInChildren<CamShaker>(true))
        {
            shaker.enabled = false;
            shaker.m_strength = 0f;
        }
        Transform scifiSound = clone.transform.Find("scifisound");
        if (scifiSound)
            scifiSound.gameObject.SetActive(false);
        foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.m_minVol *= volume;
            sfx.m_maxVol *= volume;
            sfx.m_minPitch *= 0.9f;
            sfx.m_maxPitch *= 0.95f;
            sfx.m_useVibration = false;
        }
        PrefabManager.Instance.AddPrefab(clone);
        return clone;
    }

    /// <summary>
    /// Returns a new EffectList holding the original entries plus each non-null sound; a null list
    /// or null entry array counts as empty, and the original list object is not modified.
    /// </summary>
    private static EffectList Append(EffectList original, params GameObject[] sounds)
    {
        EffectList.EffectData[] originals = original != null ? original.m_effectPrefabs : null;
        if (originals == null)
            originals = new EffectList.EffectData[0];
        List<EffectList.EffectData> list = new List<EffectList.EffectData>(originals);
        foreach (GameObject sound in sounds)
            if (sound)
                list.Add(new EffectList.EffectData { m_prefab = sound, m_enabled = true });
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }
}

/// <summary>
/// Turns per-frame rotation into a smoothed volume. A frame counts as motion when angle exceeds
/// 0.005 and speed is at most 400 per second; faster jumps count as quiet. More than 0.12 s of
/// quiet clears the accumulated motion. The target is 0.45 once there are at least two motion
/// frames totalling 0.06 s, and Volume moves toward it at 3 per second. Example at 60 fps: four
/// moving frames reach 0.067 s, then volume rises 0.05 per frame and needs 9 frames to reach 0.45.
/// </summary>
internal sealed class MortarMotionSoundEnvelope
{
    private float _motionTime;
    private float _quietTime;
    private int _motionFrames;

    internal float Volume { get; private set; }
    internal float Speed { get; private set; }

    internal void Step(float angle, float dt)
    {
        // A zero or negative dt leaves every value unchanged, Volume included.
        if (dt <= 0f)
            return;
        Speed = angle / dt;
        if (angle > 0.005f && Speed <= 400f)
        {
            _motionTime += dt;
            _motionFrames++;
            _quietTime = 0f;
        }
        else
        {
            _quietTime += dt;
            if (_quietTime > 0.12f)
            {
                _motionTime = 0f;
                _motionFrames = 0;
            }
        }
        float target = _motionFrames >= 2 && _motionTime >= 0.06f && _quietTime <= 0.12f ? 0.45f : 0f;
        Volume = Mathf.MoveTowards(Volume, target, dt * 3f);
    }

    internal void Reset()
    {
        _motionTime = _quietTime = 0f;
        _motionFrames = 0;
        Volume = Speed = 0f;
    }
}

// Позиционный двухканальный кроссфейд звука механизма поворота орудия.
public sealed class MortarMovementAudio : MonoBehaviour
{
    private readonly MortarMotionSoundEnvelope _envelope = new MortarMotionSoundEnvelope();
    private Transform _yaw;
    private Transform _pitch;
    private Quaternion _lastYaw;
    private Quaternion _lastPitch;
    private bool _initialized;
    /// <summary>
    /// Two channels alternate, so one can fade in while the other fades out near its clip end;
    /// _current indexes the audible one.
    /// </summary>
    private Channel[] _channels;
    private int _current;

    private void Start()
    {
        // The server has no audio device and must not create the AL sources.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;
        // Pivots are found by child path. If either pivot is missing or no clips were loaded,
        // _initialized stays false and LateUpdate does nothing.
        _yaw = transform.Find("Empty.001");
        _pitch = transform.Find("Empty.001/Empty");
        if (!_yaw || !_pitch || MortarAudioAssets.RotationClips == null)
            return;
        _channels = new[] { CreateChannel(), CreateChannel() };
        _lastYaw = _yaw.localRotation;
        _lastPitch = _pitch.localRotation;
        _initialized = true;
    }

    /// <summary>
    /// Each channel is a child 0.7 units up, with a fully 3D source using linear rolloff from 2 to
    /// 28 units and no Doppler. A ZSFX plays the shared clips on it without looping. The volume
    /// modifier starts at 0, so nothing is heard until LateUpdate raises it.
    /// </summary>
    private Channel CreateChannel()
    {
        GameObject soundObject = new GameObject("MortarMechanismAudio");
        soundObject.transform.SetParent(transform, false);
        soundObject.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        AudioSource source = soundObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 28f;
        source.spread = 65f;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = MortarAudioAssets.Mixer;
        ZSFX sound = soundObject.AddComponent<ZSFX>();
        sound.m_playOnAwake = false;
        sound.m_audioClips = MortarAudioAssets.RotationClips;
        sound.m_minVol = sound.m_maxVol = 1f;
        sound.m_minPitch = 0.85f;
        sound.m_maxPitch = 0.95f;
        sound.m_fadeInDuration = 0.12f;
        sound.m_maxConcurrentSources = 8;
        sound.m_hash = "MortarMechanism".GetStableHashCode();
        sound.SetVolumeModifier(0f);
        return new Channel { Source = source, Sound = sound };
    }

    /// <summary>
    /// Angle is the larger change of yaw or pitch since the previous frame, in degrees. The last
    /// rotations are stored before the delta-time check, so a stalled frame does not count as one
    /// big turn afterwards.
    /// </summary>
    private void LateUpdate()
    {
        if (!_initialized)
            return;
        float angle = Mathf.Max(
            Quaternion.Angle(_lastYaw, _yaw.localRotation),
            Quaternion.Angle(_lastPitch, _pitch.localRotation));
        _lastYaw = _yaw.localRotation;
        _lastPitch = _pitch.localRotation;
        // When delta time is zero or less, everything is silenced and the envelope is cleared.
        if (Time.deltaTime <= 0f)
        {
            ResetPlayback();
            return;
        }
        _envelope.Step(angle, Time.deltaTime);
        // При перезапуске коротких ZSFX заранее переключает канал, чтобы исключить щелчок.
        Channel current = _channels[_current];
        if (_envelope.Volume > 0.001f)
        {
            // Remaining clip time is divided by pitch (at least 0.1) to get real time; e.g. 0.3 s
            // left at pitch 0.9 is 0.33 s and causes no switch. Under 0.2 s, the other channel
            // restarts, and the old one fades out in the loop below.
            if (current.Source.isPlaying && current.Source.clip &&
                (current.Source.clip.length - current.Source.time) / Mathf.Max(0.1f, current.Source.pitch) < 0.2f)
            {
                _current = 1 - _current;
                current = _channels[_current];
                current.Sound.Stop();
                current.Volume = 0f;
            }
            // A channel that is not playing, on first start or after its clip ended, is started at
            // zero volume and faded in by the loop.
            if (!current.Source.isPlaying)
            {
                current.Sound.SetVolumeModifier(0f);
                current.Sound.Play();
            }
        }
        // The active channel approaches the envelope volume and the other approaches 0, both at 3
        // per second. A channel is stopped once both its volume and its target are at or below
        // 0.001.
        for (int i = 0; i < _channels.Length; i++)
        {
            Channel channel = _channels[i];
            float target = i == _current ? _envelope.Volume : 0f;
            channel.Volume = Mathf.MoveTowards(channel.Volume, target, Time.deltaTime * 3f);
            channel.Sound.SetVolumeModifier(channel.Volume);
            if (channel.Volume <= 0.001f && target <= 0.001f && channel.Source.isPlaying)
                channel.Sound.Stop();
        }
    }

    private void OnDisable()
    {
        ResetPlayback();
    }

    /// <summary>
    /// Besides silencing the channels, this re-reads the current rotations, so turning during a
    /// pause or while disabled is not heard as a sudden step on the next frame.
    /// </summary>
    private void ResetPlayback()
    {
        _envelope.Reset();
        if (_channels != null)
            foreach (Channel channel in _channels)
            {
                channel.Volume = 0f;
                if (channel.Sound)
                    channel.Sound.Stop();
            }
        if (_yaw)
            _lastYaw = _yaw.localRotation;
        if (_pitch)
            _lastPitch = _pitch.localRotation;
    }

    private sealed class Channel
    {
        internal AudioSource Source;
        internal ZSFX Sound;
        internal float Volume;
    }
}
