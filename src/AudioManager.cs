/*
 * Plays FMOD music layers and sound effects through a singleton that is created on first use, and
 * keeps the SFX and music volumes in step with saved settings. The public static methods go
 * through Instance, which instantiates the manager prefab and uses the prefab's own StudioListener
 * as the fallback listener. DesignateListener and ClearListener swap the active listener and pass
 * it to every music layer. One-shot sounds are placed at a source object's position and released
 * at once. Looping sounds take one of a fixed set of slots, and the caller must keep the returned
 * slot index to stop them or set their parameters. The volume setters apply changes live, while
 * the separate Commit and Revert calls save them to Settings or reload them from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using GallaLia.Core;
using GallaLia.Data;
using UnityEngine;
using UnityEngine.Rendering;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Number of looping-sound slots in _loopingSounds; a looping play request returns -1 once
    /// every slot holds a valid instance.
    /// </summary>
    private static readonly int SFX_CHANNELS = 32;

    [SerializeField]
    private MusicLayer[] musicLayers;

    /// <summary>
    /// The StudioListener on the manager prefab itself, enabled whenever no other listener is
    /// designated.
    /// </summary>
    private StudioListener _backupListener;
    /// <summary>
    /// Object currently acting as listener; it is also the default source for sounds played without
    /// a source object.
    /// </summary>
    private GameObject _listener;

    /// <summary>
    /// Fetched from FMOD's root bus path in StartupInit; the SFX volume is applied to it.
    /// </summary>
    private Bus masterBus;
    
    /// <summary>
    /// Overwritten by the saved settings in StartupInit once AppManager is ready.
    /// </summary>
    private float _sfxVolume = 0.75f;
    private float _musicVolume = 0.75f;

    /// <summary>
    /// Slot table for looping sounds; a slot is free when its stored handle is not valid, and its
    /// index is the id handed back to callers.
    /// </summary>
    private readonly EventInstance[] _loopingSounds = new EventInstance[SFX_CHANNELS];

    private static AudioManager _instance;
    private static AudioManager InstanceNoConstruct => (_instance == null) ? null : _instance;
    private static AudioManager Instance
    {
        // Instantiates the manager prefab from Resources on first access. Unity runs the new
        // object's Awake during Instantiate, so its music layers are already set up when this
        // continues. The prefab is kept across scene loads only in play mode, and its own
        // StudioListener becomes the active listener.
        get
        {
            if (_instance == null)
            {
                GameObject audioManPrefab = Instantiate(Resources.Load("Audio Manager Prefab")) as GameObject;
                if (Application.isPlaying)
                {
                    DontDestroyOnLoad(audioManPrefab);
                }

                _instance = audioManPrefab.GetComponent<AudioManager>();
                _instance._backupListener = audioManPrefab.GetComponent<StudioListener>();
                _instance._backupListener.enabled = true;
                _instance._listener = _instance._backupListener.gameObject;
            }

            return _instance;
        }
    }

    
    // Client utilities for setting the sound listener, e.g. after a teleport command.
    public static void DesignateListener(GameObject listener) => Instance.DesignateListenerInternal(listener);

    /// <summary>
    /// A new listener turns the built-in one off so that only one listener is active, then every
    /// music layer is pointed at the new object.
    /// </summary>
    private void DesignateListenerInternal(GameObject listener)
    {
        // No change necessary
        if (_listener == listener)
        {
            return;
        }

        _listener = listener;
        DisableBackupListener();
        PropagateLayerListeners();
    }

    /// <summary>
    /// Uses InstanceNoConstruct so that clearing a listener during teardown never instantiates a
    /// fresh manager.
    /// </summary>
    public static void ClearListener(GameObject listener) => InstanceNoConstruct?.ClearListenerInternal(listener);

    /// <summary>
    /// A listener that is no longer the designated one, e.g. an object replaced by a later
    /// DesignateListener call, is ignored; otherwise the built-in listener is re-enabled and
    /// becomes current.
    /// </summary>
    private void ClearListenerInternal(GameObject listener)
    {
        // If this isn't the current listener, disregard it
        if (_listener != listener)
        {
            return;
        }
        
        EnableBackupListener();
        PropagateLayerListeners();
    }

    private void EnableBackupListener()
    {
        _backupListener.enabled = true;
        _listener = _backupListener.gameObject;
    }

    private void DisableBackupListener()
    {
        _backupListener.enabled = false;
    }

    /// <summary>
    /// Music layers hold the listener object directly, so this must run after every change of
    /// _listener.
    /// </summary>
    private void PropagateLayerListeners()
    {
        for (int i = 0; i < Instance.musicLayers.Length; ++i)
        {
            Instance.musicLayers[i].Listener = Instance._listener;
        }
    }

    /// <summary>
    /// Setting this writes straight to the master bus, so the change is audible at once but is not
    /// saved.
    /// </summary>
    private float SfxVolume
    {
        get => _sfxVolume;
        set
        {
            _sfxVolume = value;
            masterBus.setVolume(_sfxVolume);
        }
    }

    // Set SFX master volume.
    // This does not persist to save file.
    public static void SetSFXVolume(float newVolume)
    {
        Instance.SfxVolume = newVolume;
    }

    public static float GetSFXVolume()
    {
        return Instance.SfxVolume;
    }

    /// <summary>
    /// Saves the live value; RevertSFXVolumeChange instead reloads the saved value (0.5 when
    /// nothing is stored) and discards unsaved changes.
    /// </summary>
    public static void CommitSFXVolumeChange()
    {
        Settings.instance.Set("SFX Volume", Instance.SfxVolume);
    }

    public static void RevertSFXVolumeChange()
    {
        Instance.SfxVolume = Settings.instance.Get("SFX Volume", 0.5f);
    }

    /// <summary>
    /// Pushes the value to every non-null music layer; CreateSources also gives the layers the
    /// stored value in Awake.
    /// </summary>
    private float MusicVolume
    {
        get => _musicVolume;
        set
        {
            _musicVolume = value;
            foreach (var layer in musicLayers)
            {
                if (layer != null)
                {
                    layer.Volume = value;
                }
            }
        }
    }

    public static void SetMusicVolume(float newVolume)
    {
        Instance.MusicVolume = newVolume;
    }

    public static float GetMusicVolume()
    {
        return Instance.MusicVolume;
    }

    /// <summary>
    /// Same save and reload pairing as the SFX calls, under the "Music Volume" key with a 0.5
    /// default.
    /// </summary>
    public static void CommitMusicVolumeChange()
    {
        Settings.instance.Set("Music Volume", Instance.MusicVolume);
    }

    public static void RevertMusicVolumeChange()
    {
        Instance.MusicVolume = Settings.instance.Get("Music Volume", 0.5f);
    }

    private GameObject CreateSource(string sourceName)
    {
        GameObject source = new GameObject(sourceName);
        source.transform.SetParent(gameObject.transform);
        return source;
    }

    /// <summary>
    /// Runs in Awake: it parents every serialized music layer under the manager so the layers share
    /// its lifetime, applies the current music volume and marks each layer inactive. Entries must
    /// be non-null here.
    /// </summary>
    private void CreateSources()
    {
        for (int i = 0; i < musicLayers.Length; ++i)
        {
            MusicLayer layer = musicLayers[i];
            layer.gameObject.transform.SetParent(transform);
            layer.Volume = _musicVolume;
            layer.IsActive = false;
            musicLayers[i] = layer;
        }
    }

    public static void StartMusic(string layerName)
    {
        Instance._StartMusic(layerName);
    }
    
    public static void StopMusic(string layerName, bool fadeOut)
    {
        Instance._StopMusic(layerName, fadeOut);
    }

    public static void StopAllMusic()
    {
        Instance._StopAllMusic();
    }

    public static void SetMusicParameter(string layerName, string param, float value)
    {
        Instance._SetMusicParameter(layerName, param, value);
    }

    /// <summary>
    /// Null or empty event paths are ignored silently; with no source object, the sound is
    /// positioned at the current listener.
    /// </summary>
    public static void PlaySFX(string toPlay, float volume = 1f)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        Instance._PlayClip(toPlay, null, false, volume);
    }

    public static void PlaySFX(string toPlay, GameObject sourceObj)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        Instance._PlayClip(toPlay, sourceObj, false, 1.0f);
    }

    /// <summary>
    /// Random.Range with integer bounds excludes the upper bound, so three clips give an index of
    /// 0, 1 or 2; an empty entry picked this way plays nothing.
    /// </summary>
    public static void PlayRandomSFX(string[] clips, float volume = 1f)
    {
        if((clips == null) || (clips.Length == 0))
        {
            return;
        }

        string toPlay = clips[UnityEngine.Random.Range(0, clips.Length)];
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        Instance._PlayClip(toPlay, null, false, volume);
    }

    public static void PlayRandomSFX(string[] clips, GameObject sourceObj)
    {
        if((clips == null) || (clips.Length == 0))
        {
            return;
        }

        string toPlay = clips[UnityEngine.Random.Range(0, clips.Length)];
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        Instance._PlayClip(toPlay, sourceObj, false, 1.0f);
    }

    /// <summary>
    /// Returns the slot index that must be passed back to StopLoopingSFX or SetLoopingSFXParameter,
    /// or -1 for an empty path, a missing listener or a full slot table; the sound is attached to
    /// the current listener.
    /// </summary>
    public static int PlayLoopingSFX(string toPlay)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return -1;
        }
        
        return Instance._PlayLoopingClip(toPlay, _instance._listener);
    }
    
    /// <summary>
    /// Only eventIdx picks the instance to stop; the internal call checks the index against the
    /// slot count again before using it.
    /// </summary>
    public static void StopLoopingSFX(string toPlay, int eventIdx)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }

        if(eventIdx < 0 || eventIdx > SFX_CHANNELS)
        {
            return;
        }
        
        Instance._StopLoopingClip(toPlay, eventIdx);
    }

    public static int PlayLoopingSFX(string toPlay, GameObject sourceObj)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return -1;
        }
        
        return Instance._PlayLoopingClip(toPlay, sourceObj);
    }

    public static void StopLoopingSFX(string toPlay, GameObject sourceObj, int eventIdx)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        if(eventIdx < 0 || eventIdx >= SFX_CHANNELS)
        {
            return;
        }

        Instance._StopLoopingClip(toPlay, sourceObj, eventIdx);
    }

    /// <summary>
    /// The parameter is set on whatever instance sits in slot eventIdx; toPlay is only checked for
    /// being non-empty.
    /// </summary>
    public static void SetLoopingSFXParameter(string toPlay, int eventIdx, string param, float value)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        if(eventIdx < 0 || eventIdx > SFX_CHANNELS)
        {
            return;
        }
        
        Instance._SetLoopingClipParameter(toPlay, eventIdx, param, value);
    }
    
    public static void SetLoopingSFXParameter(string toPlay, int eventIdx, GameObject sourceObj, string param, float value)
    {
        if(string.IsNullOrEmpty(toPlay))
        {
            return;
        }
        
        if(eventIdx < 0 || eventIdx > SFX_CHANNELS)
        {
            return;
        }
        
        Instance._SetLoopingClipParameter(toPlay, eventIdx, sourceObj, param, value);
    }

    private void Awake()
    {
        CreateSources();
    }

    /// <summary>
    /// Clears the static reference only when the singleton itself is destroyed, so the next access
    /// to Instance instantiates a new prefab instead of returning a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        if (_instance == this)
        {
            _listener = null;
            _instance = null;
        }
    }

    private void Start()
    {
        StartCoroutine(StartupInit());
    }

    /// <summary>
    /// Waits until AppManager.IsReady, then loads the saved volumes (0.5 when unset), fetches the
    /// master bus and applies both volumes; until this finishes, the 0.75 field defaults stand and
    /// the bus handle is unset.
    /// </summary>
    private IEnumerator StartupInit()
    {
        // Do this after AppManager is ready.
        yield return new WaitUntil(() => AppManager.IsReady);

        _sfxVolume = Settings.instance.Get("SFX Volume", 0.5f);
        _musicVolume = Settings.instance.Get("Music Volume", 0.5f);

        masterBus = RuntimeManager.GetBus("bus:/");
        masterBus.setVolume(_sfxVolume);
        for (int i = 0; i < Instance.musicLayers.Length; ++i)
        {
            Instance.musicLayers[i].Volume = _musicVolume;
        }
        
        // Reset FMOD Core distance factor here (more than our default)
        // Values taken from Firelight forums on using large distance values.
        // NOTE: Docs for the values require order (distance, doppler, rolloff), but
        // forum thread combined with error message indicate that the actual order (at least with the 
        // installed API version is (distance, rolloff, doppler).
        RuntimeManager.CoreSystem.set3DSettings(1.0f, 0.25f, 0.25f);
    }

    // Internal instance calls.

    private void _StartMusic(string layerName)
    {
        // Matches the first layer with this name; a layer that is already playing is left alone
        // rather than restarted, and an unknown name does nothing.
        for (int i = 0; i < musicLayers.Length; ++i)
        {
            if (musicLayers[i].layerName.Equals(layerName))
            {
                if (musicLayers[i].IsPlaying)
                {
                    break;
                }

                musicLayers[i].StartMusic();
                return;
            }
        }
    }
    
    /// <summary>
    /// Logs a warning when no layer matches, while _StartMusic and _SetMusicParameter do nothing on
    /// an unknown name.
    /// </summary>
    private void _StopMusic(string layerName, bool fadeOut)
    {
        for (int i = 0; i < musicLayers.Length; ++i)
        {
            if (musicLayers[i].layerName.Equals(layerName))
            {
                Debug.LogFormat ("Stopping music {0}", layerName);
                musicLayers[i].StopMusic(fadeOut);
                return;
            }
        }

        Debug.LogWarningFormat("Did not find music track '{0}' to stop", layerName);
    }
    
    /// <summary>
    /// Stops every layer immediately, without a fade.
    /// </summary>
    private void _StopAllMusic()
    {
        for (int i = 0; i < musicLayers.Length; ++i)
        {
            musicLayers[i].StopMusic(false);
        }
    }
    
    private void _SetMusicParameter(string layerName, string param, float value)
    {
        for (int i = 0; i < musicLayers.Length; ++i)
        {
            if (musicLayers[i].layerName.Equals(layerName))
            {
                musicLayers[i].SetParameter(param, value);
                return;
            }
        }
    }

    private int _PlayLoopingClip(string toPlay, GameObject sourceObj)
    {
        return _PlayClip(toPlay, sourceObj, true, 1.0f);
    }

    private void _SetLoopingClipParameter(string toPlay, int eventIdx, string param, float value)
    {
        _SetLoopingClipParameter(toPlay, eventIdx, _listener, param, value);
    }
    
    /// <summary>
    /// Only the slot index is used to find the instance; a slot whose instance is not valid is
    /// skipped.
    /// </summary>
    private void _SetLoopingClipParameter(string toPlay, int eventIdx, GameObject sourceObj, string param, float value)
    {
        if(eventIdx < 0 || eventIdx >= SFX_CHANNELS)
        {
            return;
        }
        
        EventInstance inst = _loopingSounds[eventIdx];
        if (inst.isValid())
        {
            inst.setParameterByName(param, value);
        }
    }

    private void _StopLoopingClip(string toPlay, int eventIdx)
    {
        _StopLoopingClip(toPlay, _listener, eventIdx);
    }
    
    /// <summary>
    /// Stops with fade-out allowed and releases the handle; the slot counts as free again once the
    /// stored handle is no longer valid.
    /// </summary>
    private void _StopLoopingClip(string toPlay, GameObject sourceObj, int eventIdx)
    {
        if(eventIdx < 0 || eventIdx >= SFX_CHANNELS)
        {
            return;
        }
        
        EventInstance inst = _loopingSounds[eventIdx];
        if (inst.isValid())
        {
            inst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _loopingSounds[eventIdx].release();
        }
    }

    private void _PlayClip(string toPlay, float volume)
    {
        _PlayClip(toPlay, null, false, volume);
    }

    /// <summary>
    /// Resolves the source, defaulting to the current listener and returning -1 when there is none.
    /// For looping sounds it scans for the first free slot, e.g. slots 0 and 1 in use and 2 free
    /// gives 2. A full table leaves ret at SFX_CHANNELS, which the final line turns into -1, and
    /// one-shots keep ret at -1.
    /// </summary>
    private int _PlayClip(string toPlay, GameObject sourceObj, bool looping, float volume)
    {
        if (sourceObj == null)
        {
            sourceObj = _listener;
        }
        
        if(sourceObj == null)
        {
            Debug.LogError("No available audio sources.");
            return -1;
        }
        
        int ret = -1;
        if (looping)
        {
            // Find first available channel.
            // Should be max of 32 looping SFX playing at any one one, so really shouldn't go past that number.
            for (ret = 0; ret < SFX_CHANNELS; ++ret)
            {
                // If not playing, it's available.
                if (!_loopingSounds[ret].isValid())
                {
                    break;
                }
            }
            
            // Launch if there's a slot.
            if (ret < SFX_CHANNELS)
            {
                EventInstance loopingSfx = RuntimeManager.CreateInstance(toPlay);
                // Attaching to the transform makes the loop follow the source object; the object's
                // Rigidbody2D, if it has one, is passed along for velocity.
                RuntimeManager.AttachInstanceToGameObject(loopingSfx, sourceObj.transform, sourceObj.GetComponent<Rigidbody2D>());
                loopingSfx.setVolume(volume);
                
                // The slot is taken before start, so a failed start is logged but the instance
                // still occupies the slot until it is stopped.
                _loopingSounds[ret] = loopingSfx;
                
                FMOD.RESULT ec = loopingSfx.start();
                if (ec != FMOD.RESULT.OK)
                {
                    Debug.LogErrorFormat("Failed to start sound: {0}", ec);
                }
            }
        }
        else
        {
            // Note there's no 'sourceObj' for one shots; FMOD API doesn't seem to accept that at the moment
            // for _PlayOneShot.
            EventInstance oneShot = RuntimeManager.CreateInstance(toPlay);
            // Positioned once at the source's current position, so a one-shot does not follow a
            // moving source; releasing it right after start lets FMOD free it when playback ends.
            oneShot.set3DAttributes(RuntimeUtils.To3DAttributes(sourceObj.transform.position));
            oneShot.setVolume(volume);
            oneShot.start();
            oneShot.release();
        }

        return ret < SFX_CHANNELS ? ret : -1;
    }
}
