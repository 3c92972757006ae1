/*
 * Stand-in for Unity's Input (not Unity's code): the back key, mouse buttons and touches, with
 * the members the project's files call. A key is set through StandInEngine, as a device would set
 * it, and shows on the next frame; no mouse button or touch is ever down here.
 */
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode
	{
		Escape = 27
	}

	public enum TouchPhase
	{
		Began,
		Ended
	}

	public struct Touch
	{
		public TouchPhase phase { get; }
	}

	public static class Input
	{
		// Each key or button's state and the frame on which it last changed.
		internal static readonly Dictionary<object, KeyValuePair<bool, int>> controls = new Dictionary<object, KeyValuePair<bool, int>>();

		private static bool changedNow(object control, bool down)
		{
			KeyValuePair<bool, int> c;
			return controls.TryGetValue(control, out c) && c.Key == down && c.Value == StandInEngine.frameCount;
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return changedNow(key, true);
		}

		public static bool GetMouseButtonDown(int button)
		{
			return changedNow(button, true);
		}

		public static bool GetMouseButtonUp(int button)
		{
			return changedNow(button, false);
		}

		/// <summary>This machine has no touch screen.</summary>
		public static int touchCount
		{
			get { return 0; }
		}

		public static Touch GetTouch(int index)
		{
			return new Touch();
		}
	}

	public static partial class StandInEngine
	{
		/// <summary>Presses (down) or releases a key; the next frame sees the change.</summary>
		public static void setKey(KeyCode key, bool down)
		{
			Input.controls[key] = new KeyValuePair<bool, int>(down, frameCount + 1);
		}
	}
}
