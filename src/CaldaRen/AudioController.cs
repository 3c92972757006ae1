/*
 * Plays one-shot sound effects through this object's AudioSource, and only while
 * GlobalController's sfxOn setting is on.
 */
using UnityEngine;

namespace CaldaRen
{
public class AudioController : MonoBehaviour
{
	public static AudioController Instance;

	void Awake()
	{
		Instance = this;
	}

	public void PlayAudioClip(AudioClip clip)
	{
		if (GlobalController.instance.sfxOn)
		{
			GetComponent<AudioSource>().PlayOneShot(clip);
		}
	}
}
}
