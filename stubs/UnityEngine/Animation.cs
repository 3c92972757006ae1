/*
 * Stand-in for Unity's Animator, audio and particle types (not Unity's code), with the members the
 * project's files call. An Animator layer's state is the last one played on it, and its normalized
 * time runs from 0 to 1 over a second; a one-shot clip plays for its length.
 */
using System.Collections.Generic;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		internal string name;

		public float normalizedTime { get; internal set; }

		public bool IsName(string name)
		{
			return this.name == name;
		}
	}

	public class Animator : Behaviour
	{
		// Each layer's state and the time it started.
		private readonly Dictionary<int, KeyValuePair<string, float>> layers = new Dictionary<int, KeyValuePair<string, float>>();
		private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

		public bool isInitialized
		{
			get { return enabled && gameObject.activeInHierarchy; }
		}

		public void Play(string stateName)
		{
			Play(stateName, 0);
		}

		public void Play(string stateName, int layer)
		{
			layers[layer] = new KeyValuePair<string, float>(stateName, Time.time);
		}

		/// <summary>Moves every layer's state on by deltaTime seconds.</summary>
		public void Update(float deltaTime)
		{
			foreach (int layer in new List<int>(layers.Keys))
			{
				layers[layer] = new KeyValuePair<string, float>(layers[layer].Key, layers[layer].Value - deltaTime);
			}
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			KeyValuePair<string, float> s;
			layers.TryGetValue(layerIndex, out s);
			return new AnimatorStateInfo { name = s.Key, normalizedTime = Time.time - s.Value };
		}

		public void SetInteger(string name, int value)
		{
			parameters[name] = value;
		}

		public void SetBool(string name, bool value)
		{
			parameters[name] = value;
		}

		public bool GetBool(string name)
		{
			object v;
			return parameters.TryGetValue(name, out v) && (bool)v;
		}
	}

	public class AudioClip : Object
	{
		public float length { get; private set; }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, length = (float)lengthSamples / frequency };
		}
	}

	public class AudioSource : Behaviour
	{
		private float playingUntil;

		public bool isPlaying
		{
			get { return Time.time < playingUntil; }
		}

		public void PlayOneShot(AudioClip clip)
		{
			if (clip == null)
			{
				Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
				return;
			}
			if (Time.time + clip.length > playingUntil)
			{
				playingUntil = Time.time + clip.length;
			}
		}
	}

	public class ParticleSystem : Component
	{
		public float playbackSpeed { get; set; } = 1f;

		public void Play()
		{
		}
	}
}
