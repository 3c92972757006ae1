/*
 * A MonoBehaviour whose OnEnable is empty, so enabling it does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using CaldaRen;

namespace CaldaRen
{
public class UIByPlatform : MonoBehaviour
{
	void OnEnable()
	{
	}
}
}
