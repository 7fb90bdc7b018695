/*
 * Plays a playlist of music tracks on one layer through two parallel backends: Unity AudioSources
 * loaded from Resources, and FMOD Studio event instances. Each backend keeps an active slot and a
 * cross-fade slot. A state machine stepped in Update fades the first track in, blends the two
 * slots during a swap, or fades out, measuring crossFadeElapsed against crossFadeTime. While
 * playing, UpdateActiveMusic moves to the next track near the end of a clip, or once the FMOD
 * event stops or its "Music Fader" reaches zero, and it loops single-track playlists. StartMusic
 * begins at track 0, and StopMusic ends playback at once or with a fade.
 */
using FMOD.Studio;
using System;
using System.Collections;
using UnityEngine;
using STOP_MODE = FMOD.Studio.STOP_MODE;

public class MusicLayer : MonoBehaviour
{
	/// <summary>
	/// Fading in, playing and swapping all count as playing; a layer that is fading out does not.
	/// </summary>
	public bool IsPlaying
	{
		get
		{
			return (
				_musicState == MusicState.FadingIn ||
				_musicState == MusicState.Playing ||
				_musicState == MusicState.Swapping);
		}
	}

	public GameObject Listener
	{
		get { return _listener; }
		// Only one event receives the position: the active one if valid, otherwise the cross-fade
		// one. Assigning null leaves existing 3D attributes unchanged.
		set
		{
			_listener = value;
			if (_listener != null)
			{
				FMOD.ATTRIBUTES_3D position = FMODUnity.RuntimeUtils.To3DAttributes(_listener.transform.position);
				if (activeMusicEvent.isValid())
				{
					activeMusicEvent.set3DAttributes(position);
				}
				else if (crossFadeMusicEvent.isValid())
				{
					crossFadeMusicEvent.set3DAttributes(position);
				}
			}
		}
	}

	public float Volume
	{
		get { return _volume; }
		set
		{
			_volume = value;
			if (crossFadeMusicSource != null)
			{
				// During a clip swap the incoming track sits on activeMusicSource, because
				// ChangeMusicClip swaps the references, so it takes the rising share. With
				// crossFadeTime 1.5 and 0.5 s elapsed, offset is 2/3: the active source gets a
				// third of the value and the cross-fade source two thirds.
				if (crossFadeMusicSource.clip != null && crossFadeElapsed < crossFadeTime)
				{
					float offset = (crossFadeTime - crossFadeElapsed) / crossFadeTime;
					SetSourceVolume(activeMusicSource, value * (1.0f - offset));
					SetSourceVolume(crossFadeMusicSource, value * offset);
				}
				else
				{
					SetSourceVolume(activeMusicSource, value);
					SetSourceVolume(crossFadeMusicSource, value);
				}
			}
			else
			{
				SetSourceVolume(activeMusicSource, value);
				SetSourceVolume(crossFadeMusicSource, value);
			}

			// For events the roles are reversed: activeMusicEvent stays the outgoing track until
			// CrossfadeComplete swaps the slots, so it takes the shrinking share.
			if (crossFadeElapsed < crossFadeTime && crossFadeMusicEvent.isValid())
			{
				PLAYBACK_STATE crossfadePlayback = PLAYBACK_STATE.STOPPED;
				crossFadeMusicEvent.getPlaybackState(ref crossfadePlayback);
				if (crossfadePlayback == PLAYBACK_STATE.PLAYING)
				{
					float offset = (crossFadeTime - crossFadeElapsed) / crossFadeTime;
					SetSourceVolume(activeMusicEvent, value * offset);
					SetSourceVolume(crossFadeMusicEvent, value * (1.0f - offset));
				}
				else
				{
					SetSourceVolume(activeMusicEvent, value);
					SetSourceVolume(crossFadeMusicEvent, value);
				}
			}
			else
			{
				SetSourceVolume(activeMusicEvent, value);
				SetSourceVolume(crossFadeMusicEvent, value);
			}
		}
	}

	public bool IsActive
	{
		get { return _isActive; }
		set { _isActive = value; }
	}

	/// <summary>
	/// Stopped is the default value, so a new layer does nothing in Update beyond the FMOD position
	/// refresh until StartMusic runs.
	/// </summary>
	private enum MusicState
	{
	    Stopped,
		FadingIn,
		Playing,
		Swapping,
		FadingOut
	}

	/// <summary>
	/// One playlist entry. A track may name a clip under Resources/Music, an FMOD event, or both,
	/// and each one present is played. LoopInTime and LoopOutTime are seconds into the clip.
	/// FadeInTime is read only by StartMusic.
	/// </summary>
	[Serializable]
	public class MusicTrackInfo
	{
		public string Category;
		public string Resource;
		public float LoopInTime;
		public float LoopOutTime;
		public float FadeInTime;
		[FMODUnity.EventRef]
		public string Event;
	}

	[SerializeField] public float defaultVolume = 0.75f;
	[SerializeField] public string layerName;
	[SerializeField] public float crossFadeTime = 1.5f;
	[SerializeField] public MusicTrackInfo[] musicTracks;
	/// <summary>
	/// These record the event path last started in each FMOD slot and are cleared by StopMusic;
	/// nothing in this class reads them.
	/// </summary>
	[SerializeField] public string _activeFmodTrack = "";
	[SerializeField] public string _crossfadeFmodTrack = "";

	private float _volume = 0.5f;
	private AudioClip _nextClip;
	private int currentTrack;
	private bool _isActive;

	/// <summary>
	/// The two sources trade roles on each clip crossfade, so which child object is active changes
	/// over time; the object names show the current clip or STOPPED.
	/// </summary>
	private AudioSource activeMusicSource;
	private AudioSource crossFadeMusicSource;
	private MusicState _musicState;

	/// <summary>
	/// EventInstance is a struct handle, so each use is guarded by isValid() rather than a null
	/// check.
	/// </summary>
	EventInstance activeMusicEvent;
	EventInstance crossFadeMusicEvent;

	// For crossfading only.
	private float crossFadeElapsed;

	// FMOD:
	private GameObject _listener;

	private void Awake()
	{
		_volume = defaultVolume;
		// Avoids creating a second pair of child sources if they already exist.
		if (activeMusicSource != null)
		{
			return;
		}

		activeMusicSource = CreateSource(name + " Primary Source (STOPPED)");
		crossFadeMusicSource = CreateSource(name + " Cross-fade Source (STOPPED)");
	}

	private void Update()
	{
		UpdateFMOD();

		switch (_musicState)
		{
			case MusicState.FadingIn:
			{
				// On completion the volume and fader snap to full, so frame-step rounding never
				// leaves the track slightly quiet.
				crossFadeElapsed += Time.deltaTime;
				if (crossFadeElapsed >= crossFadeTime)
				{
					activeMusicSource.volume = _volume;
					if( activeMusicEvent.isValid() )
					{
						activeMusicEvent.setParameterByName( "Music Fader", 1 );
					}
					_musicState = MusicState.Playing;
				}
				else
				{
					// With crossFadeTime 2 and 0.5 s elapsed, fadeOutRatio is 0.75, so the clip
					// plays at a quarter of _volume and the fader sits at 0.25.
					float fadeOutRatio = (crossFadeTime - crossFadeElapsed) / crossFadeTime;
					if (activeMusicSource != null)
					{
						activeMusicSource.volume = _volume * (1.0f - fadeOutRatio);
					}
					if( activeMusicEvent.isValid() )
					{
						activeMusicEvent.setParameterByName( "Music Fader", 1.0f - fadeOutRatio );
					}
				}
			}
			break;

			case MusicState.Playing:
				UpdateActiveMusic();
				break;

			case MusicState.Swapping:
			{
				crossFadeElapsed += Time.deltaTime;
				if (crossFadeElapsed >= crossFadeTime)
				{
					// CrossfadeComplete drops the outgoing clip and swaps the FMOD slots before
					// normal playback resumes.
					CrossfadeComplete();
					_musicState = MusicState.Playing;
				}
				else
				{
					float fadeOutRatio = (crossFadeTime - crossFadeElapsed) / crossFadeTime;
					UpdateCrossfadeVolumes(fadeOutRatio);
				}
			}
			break;

			case MusicState.FadingOut:
			{
				// UpdateFadeOut handles both the ramp and the switch to Stopped.
				crossFadeElapsed += Time.deltaTime;
				UpdateFadeOut();
			}
			break;
		}
	}

	private void UpdateActiveMusic()
	{
		float fmodValue;
		// Swap track/audio clip when close to the end of the track with some overlap.
		// For single track looping clips, queue up the loops so that hitting Stop actually stops playback.
		bool swapTrack = false;
		bool looping = false;
		if ( activeMusicSource.clip != null )
		{
			// swapTrack becomes true once the playhead has reached the clip's end.
			swapTrack = (activeMusicSource.clip == null || activeMusicSource.time >= activeMusicSource.clip.length);
			// looping applies only when LoopOutTime exceeds 1 s and the playhead has passed the
			// later of LoopOutTime and the clip length. When LoopInTime lies above LoopOutTime,
			// the playhead must also still be before LoopInTime.
			looping = (activeMusicSource.clip == null ||
				(musicTracks[currentTrack].LoopInTime <= musicTracks[currentTrack].LoopOutTime && musicTracks[currentTrack].LoopOutTime > 1.0f && activeMusicSource.time >= Mathf.Max(musicTracks[currentTrack].LoopOutTime, activeMusicSource.clip.length)) ||
				(musicTracks[currentTrack].LoopInTime > musicTracks[currentTrack].LoopOutTime && musicTracks[currentTrack].LoopOutTime > 1.0f && activeMusicSource.time >= Mathf.Max(musicTracks[currentTrack].LoopOutTime, activeMusicSource.clip.length) && activeMusicSource.time < musicTracks[currentTrack].LoopInTime));
			// With more than one track, the next track starts crossFadeTime seconds before the
			// clip ends: for a 120 s clip and a 1.5 s crossfade, this fires from 118.5 s.
			if ((activeMusicSource.clip == null || ( activeMusicSource.time + crossFadeTime ) >= activeMusicSource.clip.length) && musicTracks.Length > 1)
			{
				// Loop back to the start if we're done with the current track.
				int nextTrack = currentTrack + 1;
				if ( nextTrack >= musicTracks.Length )
				{
					nextTrack = 0;
				}

				// If the next track has no clip resource, currentTrack stays the same and this
				// check repeats on every later frame.
				if (!string.IsNullOrEmpty( musicTracks[nextTrack].Resource) )
				{
					currentTrack = nextTrack;
					// If the clip has already ended there is nothing to blend, so the next clip
					// loads straight onto the active source. Otherwise ChangeMusic crossfades and
					// also swaps the FMOD event if the track has one.
					if (swapTrack)
					{
						StartCoroutine(LoadAndPlay(musicTracks[nextTrack], activeMusicSource));
					}
					else
					{
						ChangeMusic( musicTracks[nextTrack], true );
					}
				}
			}
			else if ((looping || swapTrack) && musicTracks.Length == 1)
			{
				// For a single track, playback rewinds to LoopInTime (clamped at 0) when it
				// precedes LoopOutTime, otherwise to the start. The source is restarted if it has
				// stopped.
				if( musicTracks[currentTrack].LoopInTime < musicTracks[currentTrack].LoopOutTime )
				{
					activeMusicSource.time = Mathf.Max(0.0f, musicTracks[currentTrack].LoopInTime);
				}
				else
				{
					activeMusicSource.time = 0.0f;
				}

				if(!activeMusicSource.isPlaying )
				{
					activeMusicSource.Play();
				}
			}
		}

		if( activeMusicEvent.isValid() )
		{
			EventInstance playingEvent = activeMusicEvent;
			PLAYBACK_STATE activePlayback = PLAYBACK_STATE.STOPPED;
			float musicFader = 0.0f;
			if( playingEvent.isValid() )
			{
				playingEvent.getPlaybackState(ref activePlayback);
				playingEvent.getParameterByName("Music Fader", out musicFader, out fmodValue);
			}

			// A stopped event, or one whose Music Fader has dropped to zero, is treated as
			// finished and due for replacement.
			bool forceCreateEvent = activePlayback == PLAYBACK_STATE.STOPPED ||
				musicFader < Mathf.Epsilon;

			if( !forceCreateEvent && _listener != null )
			{
				FMOD.ATTRIBUTES_3D musicPosition = FMODUnity.RuntimeUtils.To3DAttributes(_listener.transform.position);
				playingEvent.set3DAttributes(musicPosition);
			}

			// Stop requests tell the event to fade out. Once the fade out is done, we use the STOPPED state to know to go to the next track.
			if ((activePlayback == PLAYBACK_STATE.STOPPED || musicFader < Mathf.Epsilon) && musicTracks.Length > 1)
			{
				// Loop back to the start if we're done with the current track.
				int nextTrack = currentTrack + 1;
				if ( nextTrack >= musicTracks.Length )
				{
					nextTrack = 0;
				}

				string nextEvent = musicTracks[nextTrack].Event;
				if (!string.IsNullOrEmpty( nextEvent ) )
				{
					currentTrack = nextTrack;
					// The finished event is stopped, released and replaced in the same slot. The
					// replacement starts at fader 0 and the FadingIn state ramps it up over
					// crossFadeTime.
					if (forceCreateEvent)
					{
						playingEvent.stop( FMOD.Studio.STOP_MODE.IMMEDIATE );
						playingEvent.release();
						playingEvent = CreateEventInstance( nextEvent );
						playingEvent.setParameterByName( "Music Fader", 0 );
						playingEvent.start();
						activeMusicEvent = playingEvent;
						_activeFmodTrack = nextEvent;
						crossFadeElapsed = 0.0f;
						_musicState = MusicState.FadingIn;
					}
					else
					{
						ChangeMusic( musicTracks[nextTrack], true );
					}
				}
			}
			else if(forceCreateEvent && musicTracks.Length == 1 && playingEvent.isValid())
			{
				// A lone track's event is restarted from the beginning when it stops or its fader
				// reaches zero.
				playingEvent.stop( FMOD.Studio.STOP_MODE.IMMEDIATE );
				playingEvent.start();
			}
		}
	}

	private void CrossfadeComplete()
	{
		// Stop the fading out audio.
		if (crossFadeMusicSource.clip != null)
		{
			// During a clip swap this source holds the outgoing clip, so stopping and clearing it
			// ends the old track.
			crossFadeMusicSource.Stop();
			crossFadeMusicSource.clip = null;
			crossFadeMusicSource.gameObject.name = name + " Cross-fade source (STOPPED)";
		}

		// Make sure the primary audio is up at its default volume.
		if (activeMusicSource.clip != null)
		{
			activeMusicSource.volume = _volume;
			activeMusicSource.gameObject.name = name + " Primary Source (" + activeMusicSource.clip.name + ")";
		}

		// Crossfade is done and original audio has faded out entirely. Swap references and resume regular playback.
		if( activeMusicEvent.isValid() )
		{
			// The outgoing event fades out under FMOD and is released. The slot swap then makes
			// the incoming event active and leaves the released handle in the cross-fade slot.
			activeMusicEvent.stop( FMOD.Studio.STOP_MODE.ALLOWFADEOUT );
			activeMusicEvent.release();
			// Swap the two crossfade music events
			EventInstance oldEvent = activeMusicEvent;
			activeMusicEvent = crossFadeMusicEvent;
			crossFadeMusicEvent = oldEvent;
			// Restores the full layer volume, which the Volume setter may have split between the
			// slots during the swap.
			activeMusicEvent.setVolume( _volume );
			if( activeMusicEvent.isValid() )
			{
				activeMusicEvent.setParameterByName( "Music Fader", 1 );
			}
		}
	}

	/// <summary>
	/// fadeRatio runs from 1 down to 0 over a swap. At 0.25, the incoming clip on the active source
	/// plays at 0.75 of _volume, the outgoing event's fader sits at 0.25 and the incoming event's
	/// fader at 0.75.
	/// </summary>
	private void UpdateCrossfadeVolumes(float fadeRatio)
	{
		if (activeMusicSource != null)
		{
			activeMusicSource.volume = _volume * (1.0f - fadeRatio);
		}

		if (crossFadeMusicSource != null)
		{
			crossFadeMusicSource.volume = _volume * fadeRatio;
		}

		// Out with the Old.
		if( activeMusicEvent.isValid() )
		{
			activeMusicEvent.setParameterByName( "Music Fader", fadeRatio );
		}

		// In with the New.
		if( crossFadeMusicEvent.isValid() )
		{
			crossFadeMusicEvent.setParameterByName( "Music Fader", 1.0f - fadeRatio );
		}
	}

	/// <summary>
	/// Ramps the active clip volume and fader down: at 1.2 s of 1.5, the ratio is 0.2. Once
	/// crossFadeTime has passed, the clip is stopped and cleared and the state becomes Stopped.
	/// </summary>
	private void UpdateFadeOut()
	{
		if (crossFadeElapsed >= crossFadeTime)
		{
			if (activeMusicSource.clip != null)
			{
				activeMusicSource.Stop();
				activeMusicSource.clip = null;
				activeMusicSource.gameObject.name = name + " Primary Source (STOPPED)";
			}
			_musicState = MusicState.Stopped;
		}
		else
		{
			float fadeOutRatio = (crossFadeTime - crossFadeElapsed) / crossFadeTime;
			if (activeMusicSource.clip != null)
			{
				activeMusicSource.volume = _volume * fadeOutRatio;
			}

			if( activeMusicEvent.isValid() )
			{
				activeMusicEvent.setParameterByName( "Music Fader", fadeOutRatio );
			}
		}
	}

	/// <summary>
	/// Runs every frame in every state, keeping any non-stopped active event placed at the
	/// listener.
	/// </summary>
	private void UpdateFMOD()
	{
		EventInstance playingEvent = activeMusicEvent;
		PLAYBACK_STATE activePlayback = PLAYBACK_STATE.STOPPED;

		if (playingEvent.isValid())
		{
			playingEvent.getPlaybackState(ref activePlayback);
		}

		if (activePlayback != PLAYBACK_STATE.STOPPED && _listener != null)
		{
			FMOD.ATTRIBUTES_3D musicPosition = FMODUnity.RuntimeUtils.To3DAttributes(_listener.transform.position);
			playingEvent.set3DAttributes(musicPosition);
		}
	}

	private IEnumerator LoadAndPlay(MusicTrackInfo trackInfo, AudioSource source)
	{
		// The load is asynchronous, so playback starts only after it completes, while Update keeps
		// adjusting the source volume in the meantime.
		ResourceRequest req = Resources.LoadAsync("Music/" + trackInfo.Resource);
		yield return req;
		if (req.isDone && req.asset != null)
		{
			source.clip = req.asset as AudioClip;
			source.gameObject.name = name + " (" + source.clip.name + ")";
			// AudioClips don't allow negatives.
			if (trackInfo.LoopInTime >= 0.0f && trackInfo.LoopInTime < source.clip.length)
			{
				// A LoopInTime that is negative or at or past the clip length is ignored, and the
				// source's position is left as it was.
				source.time = trackInfo.LoopInTime;
			}
			source.Play();
		}
		else
		{
			Debug.LogWarningFormat("Failed to load music resource {0}", trackInfo.Resource);
		}
	}

	/// <summary>
	/// A new instance starts at the layer volume and, if a listener is set, at its position.
	/// Callers set Music Fader and call start themselves.
	/// </summary>
	private EventInstance CreateEventInstance( string audioEvent )
	{
		EventInstance instance = FMODUnity.RuntimeManager.CreateInstance( audioEvent );
		instance.setVolume(_volume);
		if( _listener != null )
		{
			FMOD.ATTRIBUTES_3D musicPosition = FMODUnity.RuntimeUtils.To3DAttributes(_listener.transform.position);
			instance.set3DAttributes(musicPosition);
		}
		return instance;
	}

	/// <summary>
	/// Always restarts at track 0. The state is set to Playing first, so an empty playlist leaves
	/// the layer Playing with nothing loaded.
	/// </summary>
	public void StartMusic()
	{
		_musicState = MusicState.Playing;
		if (musicTracks == null || musicTracks.Length == 0)
		{
			return;
		}

		currentTrack = 0; // Default initial track.
		AudioSource targetSource = activeMusicSource;
		MusicTrackInfo trackInfo = musicTracks[currentTrack];
		if (!string.IsNullOrEmpty(trackInfo.Resource))
		{
			if (trackInfo.FadeInTime > 0.1f)
			{
				crossFadeElapsed = 0.0f;
				// Track 0's FadeInTime permanently replaces crossFadeTime, so it also sets the
				// length of later swaps and fades.
				crossFadeTime = musicTracks[currentTrack].FadeInTime;
				_musicState = MusicState.FadingIn;
				targetSource.volume = 0;
			}

			StartCoroutine(LoadAndPlay(trackInfo, targetSource));
		}

		string fmodEvent = musicTracks[currentTrack].Event;
		if (!string.IsNullOrEmpty(fmodEvent))
		{
			// The event always fades in from fader 0 over crossFadeTime, even when the clip path
			// above did not enter FadingIn.
			_musicState = MusicState.FadingIn;
			crossFadeElapsed = 0.0f;
			activeMusicEvent = CreateEventInstance(fmodEvent);
			activeMusicEvent.setParameterByName( "Music Fader", 0.0f );
			activeMusicEvent.start();
			_activeFmodTrack = fmodEvent;
		}
	}

	public void StopMusic(bool fadeOut = false)
	{
		// Without a fade both clips stop now; with a fade, UpdateFadeOut ramps the active clip
		// down. In both cases the FMOD events are stopped with ALLOWFADEOUT and released, so their
		// fade is left to FMOD.
		if (!fadeOut)
		{
			StopSource(activeMusicSource);
			StopSource(crossFadeMusicSource);
			_musicState = MusicState.Stopped;
		}
		else
		{
			_musicState = MusicState.FadingOut;
			crossFadeElapsed = 0.0f;
		}
		StopSource(activeMusicEvent);
		StopSource(crossFadeMusicEvent);
		_activeFmodTrack = "";
		_crossfadeFmodTrack = "";
	}

	private AudioSource CreateSource(string sourceName)
	{
		GameObject sourceObj = new GameObject(sourceName);
		sourceObj.transform.SetParent(transform);
		AudioSource source = sourceObj.AddComponent<AudioSource>();
		// Setting both distances to float.MaxValue stops distance from lowering the volume. Loop
		// is off because UpdateActiveMusic handles looping itself.
		source.minDistance = float.MaxValue;
		source.maxDistance = float.MaxValue;
		source.volume = _volume;
		source.bypassEffects = true;
		source.loop = false;

		return source;
	}

	public void SetParameter( string param, float value )
	{
		if( activeMusicEvent.isValid() )
		{
			// The false argument is FMOD's ignoreseekspeed, so the parameter moves at its
			// configured seek speed.
			activeMusicEvent.setParameterByName(param, value, false);
		}
	}

	private void SetSourceVolume(AudioSource source, float newVolume)
	{
		if (source != null)
		{
			source.volume = newVolume;
		}
	}

	private void StopSource(AudioSource source)
	{
		if (source != null)
		{
			source.Stop();
		}
	}

	private void SetSourceVolume(EventInstance source, float newVolume)
	{
		if( source.isValid() )
		{
			source.setVolume(newVolume);
		}
	}

	private void StopSource(EventInstance source)
	{
		// Invalid handles are skipped; a valid one fades out under FMOD and is released.
		if( !source.isValid() )
		{
			return;
		}
		source.stop( STOP_MODE.ALLOWFADEOUT );
		source.release();
	}

	private void ChangeMusic(MusicTrackInfo track, bool crossfade)
	{
		// Clip and event changes are independent, so a track with both swaps both backends.
		if (!string.IsNullOrEmpty(track.Resource))
		{
			ChangeMusicClip(track, crossfade);
		}
		if ( !string.IsNullOrEmpty( track.Event ) )
		{
			ChangeMusicEvent(track.Event, crossfade);
		}
	}

	private void ChangeMusicClip(MusicTrackInfo track, bool crossfade)
	{
		AudioSource oldSource = activeMusicSource;
		if (oldSource.clip != null)
		{
			if (crossfade)
			{
				if (crossFadeMusicSource.clip == null)
				{
					// Reference swap so crossfadeSource is playing the old track and we will play back the new track on
					// a new audio source so they don't each try to control it.
					AudioSource temp = crossFadeMusicSource;
					crossFadeMusicSource = activeMusicSource;
					activeMusicSource = temp;
					temp.volume = 0;
					crossFadeElapsed = 0.0f;

					StartCoroutine(LoadAndPlay(track, temp));
				}
				else
				{
					// If we're already fading out, stop the fadeout source since we're going to need to play back the new track.
					activeMusicSource.Stop();
					// A swap requested mid-swap restarts the incoming source with the new track
					// and leaves the outgoing one fading; crossFadeElapsed is not reset, so the
					// blend continues from where it was.
					StartCoroutine(LoadAndPlay(track, activeMusicSource));
				}
				_musicState = MusicState.Swapping;
			}
			else
			{
				oldSource.Stop();
				StartCoroutine(LoadAndPlay(track, oldSource));
				_musicState = MusicState.Playing;
			}
		}
		else
		{
			// We don't need to crossfade when starting from a stopped state.
			StartCoroutine(LoadAndPlay(track, oldSource));
			_musicState = MusicState.Playing;
		}
	}

	private void ChangeMusicEvent(string audioClipName, bool crossfade)
	{
		EventInstance oldEvent = activeMusicEvent;
		PLAYBACK_STATE activePlayback = PLAYBACK_STATE.STOPPED;

		if (oldEvent.isValid())
		{
			oldEvent.getPlaybackState(ref activePlayback);
		}

		if (activePlayback != PLAYBACK_STATE.STOPPED)
		{
			if (crossfade)
			{
				// Create cross-fade track, if not already.
				EventInstance crossFadeEvent = crossFadeMusicEvent;
				PLAYBACK_STATE crossfadePlayback = PLAYBACK_STATE.STOPPED;
				if (crossFadeEvent.isValid())
				{
					crossFadeEvent.getPlaybackState(ref crossfadePlayback);
				}

				// An idle cross-fade slot gets a new incoming event at fader 0, and the blend
				// timer restarts.
				if (crossfadePlayback == PLAYBACK_STATE.STOPPED)
				{
					crossFadeEvent.setVolume(0);
					crossFadeElapsed = 0.0f;
					crossFadeEvent = CreateEventInstance(audioClipName);
					crossFadeEvent.setParameterByName( "Music Fader", 0 );

					crossFadeEvent.start();
					crossFadeMusicEvent = crossFadeEvent;
					_crossfadeFmodTrack = audioClipName;
				}
				else
				{
					// If we're already fading out, stop the fadeout source since we're going to need to play back the new track.
					crossFadeEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
					crossFadeEvent.release();
					crossFadeEvent = CreateEventInstance(audioClipName);
					crossFadeEvent.setParameterByName( "Music Fader", 0 );
					crossFadeEvent.start();
					crossFadeMusicEvent = crossFadeEvent;
					_crossfadeFmodTrack = audioClipName;
				}
				_musicState = MusicState.Swapping;
			}
			else
			{
				// Without a crossfade, the old event fades out under FMOD while the new one
				// becomes active at fader 0.
				oldEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				oldEvent.release();
				oldEvent = CreateEventInstance(audioClipName);
				oldEvent.setParameterByName( "Music Fader", 0 );
				oldEvent.start();
				activeMusicEvent = oldEvent;
				_activeFmodTrack = audioClipName;
				_musicState = MusicState.Playing;
			}
		}
		else
		{
			// We don't need to crossfade when starting from a stopped state.
			oldEvent = CreateEventInstance(audioClipName);
			oldEvent.setParameterByName( "Music Fader", 0 );
			oldEvent.start();
			activeMusicEvent = oldEvent;
			_activeFmodTrack = audioClipName;
			_musicState = MusicState.Playing;
		}
	}
}
