/*
 * Builds the GameObjects the game code looks up: a UI root with one UIScreen per ScreenID plus the
 * screen-specific components, a game root with the global and game controllers, and an arena with
 * two inactive player seats. Tests work through its helpers: they press buttons, drive Fire and
 * Escape, and wait on conditions through StandInEngine. They can also connect a RemoteClient to
 * the host over loopback, on the port read from the host's private listener. Dispose stops the
 * host and destroys the three roots.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CaldaRen;
using elnebex;
using NativeComm.components.network;
using NativeComm.remote;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The few scene objects the game finds: the UI controller with every screen, the controllers, and
// an arena of seats. Disposing destroys them.
class GameScene : IDisposable
{
	public readonly GameObject ui = new GameObject("UI"), game = new GameObject("Game"), arena = new GameObject("Arena");
	public readonly UIController ctr;
	public readonly AudioSource sound;
	public readonly Player[] seats;
	public readonly ConnectedUI connected;
	/// <summary>
	/// Indexed by the ScreenID's integer value, so every ScreenID value has to stay below 15.
	/// </summary>
	readonly UIScreen[] screens = new UIScreen[15];

	public GameScene()
	{
		// Each scene gets its own empty persistent data folder, so settings saved in one test
		// cannot reach the next.
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid()));
		game.AddComponent<GlobalController>();
		game.AddComponent<GlobalHelper>();
		var gc = game.AddComponent<GameController>();
		gc.infoBox = child(game.transform, "InfoBox").gameObject;
		gc.arena = arena.AddComponent<Arena>();
		foreach (ScreenID id in Enum.GetValues(typeof(ScreenID)))
		{
			var s = child(ui.transform, id.ToString()).gameObject;
			// Only MainHome starts active; the menu tests check that it goes inactive.
			s.SetActive(id == ScreenID.MainHome);
			screens[(int)id] = s.AddComponent<UIScreen>();
			screens[(int)id].screenID = id;
			screens[(int)id].isPopup = id == ScreenID.Remote_DisconnectUI || id == ScreenID.Remote_DisconnectedUI || id == ScreenID.ConnectPopup || id == ScreenID.Paused;
		}
		// the disconnect confirm's cancel returns to the connected screen
		screens[(int)ScreenID.Remote_DisconnectUI].prevousScreenID = ScreenID.Remote_ConnectedUI;
		screen<RemoteMainUI>(ScreenID.Remote_MainUI);
		screen<LobbyUI>(ScreenID.LobbyUI);
		screen<SinglePlayerUI>(ScreenID.SingleplayerUI);
		screen<MultiPlayerUI>(ScreenID.MultiplayerUI);
		connected = screen<ConnectedUI>(ScreenID.Remote_ConnectedUI);
		connected.avatarUI = child(connected.transform, "Avatar").gameObject.AddComponent<RawImage>();
		connected.avatarPreloader = child(connected.transform, "Preloader");
		connected.crossHair = child(connected.transform, "CrossHair").gameObject.AddComponent<Selectable>();
		connected.crossHair.targetGraphic = connected.crossHair.gameObject.AddComponent<Image>();
		child(ui.transform, "EventSystem").gameObject.AddComponent<EventSystem>();
		ui.AddComponent<GamePlayUI>();
		sound = ui.AddComponent<AudioSource>();
		ui.AddComponent<AudioController>();
		// The back sound is a mono clip of 44100 samples at 44100 Hz, one second long, so the
		// AudioSource reports isPlaying just after the back key.
		ui.AddComponent<UIExtensions>().backSFX = AudioClip.Create("back", 44100, 1, 44100, false);
		ctr = ui.AddComponent<UIController>();
		seats = new[] { seat("Cowboy"), seat("Sheriff") };
		gc.arena.players = seats;
	}

	T screen<T>(ScreenID id) where T : Component
	{
		// Adds the screen-specific component beside the UIScreen already on that screen's object.
		return screens[(int)id].gameObject.AddComponent<T>();
	}

	static Transform child(Transform parent, string name)
	{
		var t = new GameObject(name).transform;
		// With worldPositionStays false the new child keeps its local transform, so it sits at its
		// parent's origin.
		t.SetParent(parent, false);
		return t;
	}

	// A seat's player, inactive until an input takes it, as the scene holds it.
	Player seat(string ide)
	{
		var t = child(arena.transform, ide);
		// The seat is deactivated before its components are added, so Unity holds off their Awake
		// until something activates the seat.
		t.gameObject.SetActive(false);
		t.gameObject.AddComponent<AudioSource>();
		var p = t.gameObject.AddComponent<Player>();
		p.NameIDE = ide;
		p.avatarTex2D = new Texture2D(64, 64);
		p.model = child(t, "Model");
		p.model.gameObject.AddComponent<Animator>();
		p.appearPS = t.gameObject.AddComponent<ParticleSystem>();
		p.uiHolder = child(t, "UIHolder");
		// Each hand is three levels down, shoulder then arm then hand, and Player gets only the
		// hand.
		p.leftHandHolder = child(child(child(t, "ShoulderL"), "ArmL"), "HandL");
		p.rightHandHolder = child(child(child(t, "ShoulderR"), "ArmR"), "HandR");
		p.primaryWeapon = child(t, "Primary");
		p.primaryWeapon.gameObject.AddComponent<Weapon>();
		p.secondaryWeapon = child(t, "Secondary");
		p.secondaryWeapon.gameObject.AddComponent<Weapon>();
		p.others = new Transform[0];
		p.dieSFX = new AudioClip[0];
		return p;
	}

	public void press(string button)
	{
		ctr.DidPressButton(button);
	}

	// Presses and releases a local player's Fire button, a frame apart.
	public static void fire()
	{
		var rp = Rewired.ReInput.players.Players[0];
		rp.setButton("Fire", true);
		StandInEngine.runFrame();
		rp.setButton("Fire", false);
		StandInEngine.runFrame();
	}

	public static void until(Func<bool> done, double seconds = 10)
	{
		// Runs frames until done holds, and fails the test if the timeout passes first (10 seconds
		// by default).
		Xunit.Assert.True(StandInEngine.runUntil(done, seconds));
	}

	// The listening port of a host, read from its listener (the host does not tell it).
	public static int port(RemoteHost host)
	{
		const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
		object man = typeof(RemoteHost).GetField("man", f).GetValue(host);
		var s = (Socket)man.GetType().GetField("listener", f).GetValue(man);
		// Answers 0 until the listener socket exists and is bound, so callers poll it through
		// until.
		return s != null && s.IsBound ? ((IPEndPoint)s.LocalEndPoint).Port : 0;
	}

	// Connects the client to the host on 127.0.0.1; answers the client's last connection status.
	public static Func<int> connect(RemoteClient client, RemoteHost host)
	{
		until(() => port(host) > 0);
		// status stays 0 until a callback sets it: the status callback gives the connection code
		// and the error callback gives -1, so the wait ends either way and the assert accepts only
		// CONNECTION_OK.
		int status = 0;
		client.connect(new DiscoveryServiceInfo(true, "host", "127.0.0.1", port(host)), s => status = s, ex => status = -1);
		until(() => status != 0);
		Xunit.Assert.Equal(RemoteClient.CONNECTION_OK, status);
		// The returned function reads the same captured variable, so later changes such as a
		// disconnect show through it.
		return () => status;
	}

	public static void back()
	{
		// Escape is down for one frame and then released with no frame after, so the next runFrame
		// sees the key up.
		StandInEngine.setKey(KeyCode.Escape, true);
		StandInEngine.runFrame();
		StandInEngine.setKey(KeyCode.Escape, false);
	}

	public void Dispose()
	{
		// The host comes from GlobalHelper rather than from the scene's roots, so it is stopped
		// and its clients dropped before the roots are destroyed.
		GlobalHelper.instance.RemoteHostInstance().stopListening();
		GlobalHelper.instance.RemoteHostInstance().disconnectAllClients();
		foreach (var go in new[] { ui, game, arena })
		{
			UnityEngine.Object.Destroy(go);
		}
	}
}
