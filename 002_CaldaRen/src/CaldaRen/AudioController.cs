using UnityEngine;

namespace CaldaRen
{
// Plays the UI's sounds through the AudioSource on its object while sound effects are on.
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
