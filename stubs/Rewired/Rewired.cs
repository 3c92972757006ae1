/*
 * Stand-in for the Rewired input asset (not its code): the players configured in the input
 * manager (here one; it reads no device) and their button queries. setButton, which belongs to
 * this stand-in alone, presses or releases its buttons.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public static class ReInput
	{
		public static readonly PlayerHelper players = new PlayerHelper();

		public class PlayerHelper
		{
			public IList<Player> Players { get; } = new List<Player> { new Player() };
		}
	}

	public class Player
	{
		// Each action's state and the frame on which it last changed.
		private readonly Dictionary<string, KeyValuePair<bool, int>> buttons = new Dictionary<string, KeyValuePair<bool, int>>();

		/// <summary>Presses (down) or releases an action's button; the next frame sees the change.</summary>
		public void setButton(string actionName, bool down)
		{
			buttons[actionName] = new KeyValuePair<bool, int>(down, StandInEngine.frameCount + 1);
		}

		public bool GetButtonDown(string actionName)
		{
			return changedNow(actionName, true);
		}

		public bool GetButtonUp(string actionName)
		{
			return changedNow(actionName, false);
		}

		private bool changedNow(string actionName, bool down)
		{
			KeyValuePair<bool, int> b;
			return buttons.TryGetValue(actionName, out b) && b.Key == down && b.Value == StandInEngine.frameCount;
		}
	}
}
