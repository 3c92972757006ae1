using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using CaldaRen;

public class GameController : MonoBehaviour
{
	public enum ShootStatus
	{
		Ready,
		Steady,
		Bang
	}

	public class Players
	{
		// the players in the game
		public List<Player> ps = new List<Player>();
	}

	public static GameController instance;

	public Arena arena;
	public GameObject infoBox;
	public ShootStatus shootStatus;
	public DateTime bangTime;
	public bool isGameTraining;
	public Players players = new Players();

	public bool isGamePaused
	{
		get { return UIController.Instance.current.screenID == ScreenID.Paused; }
	}

	void Awake()
	{
		instance = this;
	}

	void Update()
	{
		foreach (Player p in players.ps)
		{
			if (p.RewiredPlayer != null && p.RewiredPlayer.GetButtonDown("Fire"))
			{
				p.TouchDown(DateTime.Now);
			}
		}
	}

	public void Reset(bool removePlayers)
	{
		StopAllCoroutines();
		shootStatus = ShootStatus.Ready;
		if (removePlayers)
		{
			foreach (Player p in players.ps.ToArray())
			{
				FreeSeat(p);
			}
		}
	}

	// the player leaves the game and its input may take a seat again
	public void FreeSeat(Player p)
	{
		p.Deactivate(false);
		p.RewiredPlayer = null;
		p.isAI = false;
		GlobalController.instance.inputIds.Remove(p.inputTypeId);
		players.ps.Remove(p);
	}

	// gives each local input a player and, unless single player, lets remotes join as players
	public void ConnectAllInputs(bool remoteOnly, bool singlePlayer)
	{
		if (!remoteOnly)
		{
			IList<Rewired.Player> locals = ReInput.players.Players;
			for (int i = 0; i < locals.Count; i++)
			{
				var p = JoinPlayer(InputHelper.InputDeviceTypes.Local, "local" + i);
				if (p != null)
				{
					p.RewiredPlayer = locals[i];
				}
			}
		}
		if (!singlePlayer)
		{
			GlobalHelper.instance.RemoteHostInstance().startListening(arena.players.Length - players.ps.Count);
		}
	}

	// an input not yet given takes a free seat of the arena; null when there is none
	public Player JoinPlayer(InputHelper.InputDeviceTypes type, string inputId)
	{
		var p = Array.Find(arena.players, seat => !players.ps.Contains(seat));
		if (p == null || GlobalController.instance.inputIds.Contains(inputId))
		{
			return null;
		}
		GlobalController.instance.inputIds.Add(inputId);
		p.inputDeviceType = type;
		p.inputTypeId = inputId;
		p.isConnected = true;
		players.ps.Add(p);
		arena.gameObject.SetActive(true);
		p.Activate();
		p.Reset();
		return p;
	}

	// a training game of the local player against the AI
	public void CreateSinglePlayerGame()
	{
		isGameTraining = true;
		JoinPlayer(InputHelper.InputDeviceTypes.Local, "ai").isAI = true;
		UIController.Instance.ShowScreen(ScreenID.SingleplayerUI, ScreenFlags.None);
	}

	public void StartSinglePlayerRound()
	{
		infoBox.SetActive(true);
		StartCoroutine(Round());
	}

	public void StartMultiplayerGame()
	{
		isGameTraining = false;
		UIController.Instance.ShowScreen(ScreenID.MultiplayerUI, ScreenFlags.None);
		StartCoroutine(Rounds());
	}

	public void Rematch()
	{
		foreach (Player p in players.ps)
		{
			p.Activate();
			p.Reset();
		}
		if (!isGameTraining)
		{
			StartCoroutine(Rounds());
		}
	}

	List<Player> PlayersStanding()
	{
		return players.ps.FindAll(p => p.lives > 0 && p.isConnected);
	}

	IEnumerator Rounds()
	{
		while (true)
		{
			yield return Round();
			yield return new WaitForSeconds(1f);
		}
	}

	IEnumerator Round()
	{
		var inGame = PlayersStanding();
		foreach (Player p in inGame)
		{
			p.opponents = inGame.FindAll(o => o != p);
			p.Ready();
		}
		shootStatus = ShootStatus.Ready;
		yield return new WaitForSeconds(1f);
		shootStatus = ShootStatus.Steady;
		yield return new WaitForSeconds(UnityEngine.Random.Range(1f, 3f));
		bangTime = DateTime.Now;
		shootStatus = ShootStatus.Bang;
		// every player shoots or makes a false start
		while (inGame.Exists(p => p.canShoot))
		{
			yield return null;
		}
		shootStatus = ShootStatus.Ready;

		// the fastest shot wins the round and fires at the others; a false start takes damage
		Player winner = null;
		foreach (Player p in inGame)
		{
			if (p.falStart)
			{
				p.TakeDamage();
			}
			else if (winner == null || p.shootTime < winner.shootTime)
			{
				winner = p;
			}
		}
		if (winner != null)
		{
			winner.opponents = inGame.FindAll(p => p != winner && !p.falStart);
			winner.StartPointingWeaponsToTarget();
		}
		yield return new WaitForSeconds(1f);

		foreach (Player p in inGame)
		{
			p.TakeDamageCheck();
			if (p.lives <= 0)
			{
				p.Deactivate();
			}
		}
		if (PlayersStanding().Count <= 1)
		{
			GameOver(false);
		}
	}

	// stops the game; when it was played to the end, the last player standing wins
	public void GameOver(bool ended)
	{
		StopAllCoroutines();
		shootStatus = ShootStatus.Ready;
		if (!ended)
		{
			foreach (Player p in PlayersStanding())
			{
				p.Win();
			}
		}
	}

	public void HideInfoBox()
	{
		infoBox.SetActive(false);
	}

	// the AI's reaction time in seconds
	public float GetAiShootTime()
	{
		return UnityEngine.Random.Range(0.25f, 0.6f);
	}

	public Texture2D GetAvatarByPlayerNameIDE(string ide)
	{
		return Array.Find(arena.players, p => p.NameIDE == ide).avatarTex2D;
	}
}
