using System;
using UnityEngine;
using Xunit;
using CaldaRen;

// The single-player duel, and the rules it rests on: false start, fastest shot, lives and
// game over. Each round waits one to three seconds for Bang, as the game does.
public class GameDuelTests
{
	static GameController gc
	{
		get { return GameController.instance; }
	}

	static Player human
	{
		get { return gc.players.ps[0]; }
	}

	static Player ai
	{
		get { return gc.players.ps[1]; }
	}

	static GameScene singlePlayerGame()
	{
		var scene = new GameScene();
		scene.press("CreateSinglePlayerGame");
		return scene;
	}

	// A round the human wins by shooting as soon as Bang shows (the AI takes a quarter second or more).
	static void winRound(GameScene scene, int aiLivesLeft)
	{
		scene.press("StartSinglePlayerRound");
		GameScene.until(() => gc.shootStatus == GameController.ShootStatus.Bang);
		GameScene.fire();
		GameScene.until(() => ai.pUI.lives == aiLivesLeft);
	}

	[Fact]
	public void aSinglePlayerDuelIsWonByTheFasterShotAndEndsWithTheBackKey()
	{
		using (var scene = singlePlayerGame())
		{
			Assert.Equal(ScreenID.SingleplayerUI, scene.ctr.current.screenID);
			Assert.Equal(2, gc.players.ps.Count);
			Assert.True(ai.isAI && !human.isAI && gc.isGameTraining);
			Assert.True(human.gameObject.activeInHierarchy && ai.gameObject.activeInHierarchy);

			winRound(scene, 2);
			Assert.Equal(3, human.lives);
			Assert.True(human.shootTime > TimeSpan.Zero && (ai.falStart || human.shootTime < ai.shootTime));
			Assert.Equal((int)human.shootTime.TotalMilliseconds + " ms", human.pUI.label);
			Assert.False(gc.infoBox.activeInHierarchy);

			GameScene.back();
			Assert.Equal(ScreenID.MainHome, scene.ctr.current.screenID);
			Assert.False(human.gameObject.activeInHierarchy);
			Assert.False(gc.arena.gameObject.activeInHierarchy);
		}
	}

	[Fact]
	public void aFalseStartLosesALife()
	{
		using (var scene = singlePlayerGame())
		{
			scene.press("StartSinglePlayerRound");
			GameScene.until(() => gc.shootStatus == GameController.ShootStatus.Steady);
			GameScene.fire();
			Assert.True(human.falStart);
			Assert.Equal("FAULT", human.pUI.label);
			GameScene.until(() => human.pUI.lives == 2);
			Assert.Equal(ai.falStart ? 2 : 3, ai.lives);
		}
	}

	[Fact]
	public void thePlayerWithNoLivesGoesToTheCoffinAndTheGameIsOverUntilARematch()
	{
		using (var scene = singlePlayerGame())
		{
			for (int lives = 2; lives >= 0; lives--)
			{
				winRound(scene, lives);
			}
			Assert.False(ai.gameObject.activeInHierarchy);
			Assert.Equal(new[] { ai.NameIDE }, gc.arena.coffin);
			Assert.Equal(3, human.lives);

			scene.press("Rematch");
			Assert.Equal(3, ai.pUI.lives);
			Assert.True(ai.gameObject.activeInHierarchy);
			winRound(scene, 2);
		}
	}
}
