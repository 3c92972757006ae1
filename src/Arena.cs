using System.Collections.Generic;
using UnityEngine;

public class Arena : MonoBehaviour
{
	public Player[] players;

	// the NameIDEs of the players whose bodies lie in the coffin
	public List<string> coffin = new List<string>();

	public void PlaceBodyToCoffin(string nameIDE)
	{
		coffin.Add(nameIDE);
	}

	public void Hide()
	{
		coffin.Clear();
		gameObject.SetActive(false);
	}
}
