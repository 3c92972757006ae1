/*
 * Drives the menu through a GameScene: each test presses buttons by name through the UI controller
 * or sends the Escape key, then checks the current screen, the toggles and frame rate held by
 * GlobalController, the back sound, or the commands the store press sends to the native layer.
 * Every test builds its own scene in a using block, so its objects are destroyed and the remote
 * host stops listening before the next test.
 */
using System;
using System.IO;
using System.Reflection;
using CaldaRen;
using NativeComm;
using NativeComm.components;
using NativeComm.core;
using UnityEngine;
using Xunit;

// The menu buttons and the back key, through the UI controller and UIExtensions.
public class GameMenuTests
{
	[Theory]
	[InlineData("ShowOptions", ScreenID.Options)]
	[InlineData("MoreGames", ScreenID.MoreGames)]
	[InlineData("RemoveAds", ScreenID.RemoveAds)]
	[InlineData("JoinMultiplayerGame", ScreenID.Remote_MainUI)]
	[InlineData("CloseRemoteMainUI", ScreenID.ConnectUI)]
	[InlineData("DisconnectRemoteMainUI", ScreenID.Remote_MainUI)]
	[InlineData("PopUp", ScreenID.Remote_DisconnectedUI)]
	[InlineData("SaveMe", ScreenID.InGameUI)]
	[InlineData("MultiplayerGame", ScreenID.LobbyUI)]
	public void aButtonShowsItsScreen(string button, ScreenID shown)
	{
		using (var scene = new GameScene())
		{
			scene.press(button);
			Assert.Equal(shown, scene.ctr.current.screenID);
			Assert.True(scene.ctr.current.active);
			// GameScene starts with only MainHome active, so this checks that the pressed button
			// hid the home screen.
			Assert.False(scene.ctr.GetScreenByID(ScreenID.MainHome, true).active);
		}
	}

	[Fact]
	public void settingButtonsToggleSetTheFrameRateAndQuit()
	{
		using (var scene = new GameScene())
		{
			foreach (var toggle in new[] { "MusicOn", "SfxOn", "UseRemoteAsController" })
			{
				// Reading the state before the press lets the check hold whatever each toggle
				// starts at.
				bool was = scene.ctr.ToggleButtonStatus(toggle);
				scene.press(toggle);
				Assert.Equal(!was, scene.ctr.ToggleButtonStatus(toggle));
			}
			// These fixed values, after exactly one press each, depend on the starting values of a
			// fresh GlobalController.
			Assert.False(GlobalController.instance.musicOn);
			Assert.True(GlobalController.instance.useRemoteAsController);

			// Each quality step adds 15: Low expects 30, Medium 45 and High 60, both in
			// Application and in GlobalController.
			int rate = 30;
			foreach (var quality in new[] { "LowGraphics", "MediumGraphics", "HighGraphics" })
			{
				scene.press(quality);
				Assert.Equal(rate, Application.targetFrameRate);
				Assert.Equal(rate, GlobalController.instance.targetFrameRate);
				rate += 15;
			}

			scene.press("Quit");
			Assert.True(StandInEngine.quitRequested);
			// A focus event goes to every object after the quit request; nothing is asserted, so
			// only a throw would fail here.
			StandInEngine.sendToAll("OnApplicationFocus", true);
		}
	}

	[Theory]
	[InlineData(ScreenID.Options, ScreenID.MainHome, true)]
	[InlineData(ScreenID.InGameUI, ScreenID.Paused, true)]
	[InlineData(ScreenID.Remote_MainUI, ScreenID.ConnectUI, true)]
	[InlineData(ScreenID.Remote_ConnectedUI, ScreenID.Remote_DisconnectUI, true)]
	public void theBackKeyDoesTheScreensBackActionWithItsSound(ScreenID from, ScreenID to, bool sfxOn)
	{
		using (var scene = new GameScene())
		{
			// This is set before the back key so that whether the back sound plays follows the
			// flag.
			GlobalController.instance.sfxOn = sfxOn;
			scene.ctr.ShowScreen(from, true);
			GameScene.back();
			Assert.Equal(to, scene.ctr.current.screenID);
			Assert.Equal(sfxOn, scene.sound.isPlaying);
		}
	}

	[Fact]
	public void aStoreButtonOnTheEditorLogsUnknownPlatformAndTheFramesGoOn()
	{
		var err = new StringWriter();
		var was = Console.Error;
		// Console.Error is swapped for a buffer so the message can be awaited; the finally puts
		// the old writer back even if the wait fails.
		Console.SetError(err);
		try
		{
			using (var scene = new GameScene())
			{
				scene.press("OpenStoreCobraRun");
				GameScene.until(() => err.ToString().Contains("Unknown platform"));
				// One more frame after the message shows that frames still run once the store call
				// has failed.
				StandInEngine.runFrame();
			}
		}
		finally
		{
			Console.SetError(was);
		}
	}

	[Fact]
	public void twoQuickStorePressesOnAStorePlatformOpenOneStorePage()
	{
		const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
		var core = elnebex.GCore.get();
		FieldInfo platform = typeof(BaseCore).GetField("platform", f);
		Wire w = Wire.on((BaseComp)typeof(BaseCore).GetMethod("getStore", f).Invoke(core, null));
		// Wire.on hands back any Wire already placed on this core by earlier tests, so its record
		// is cleared first.
		w.sent.Clear();
		// The core's private platform field is set to iOS by reflection; the finally sets it back
		// to Other for later tests.
		platform.SetValue(core, NComm.Platform.iOS);
		try
		{
			using (var scene = new GameScene())
			{
				scene.press("OpenStoreCobraRun");
				scene.press("OpenStoreCobraRun");
				GameScene.until(() => w.last(1) != null);
				StandInEngine.runFrame();
				// Two presses with no frame between them still put exactly one command 1 on the
				// wire.
				Assert.Single(w.sent, x => (int)x[0] == 1);
			}
		}
		finally
		{
			platform.SetValue(core, NComm.Platform.Other);
		}
	}
}
