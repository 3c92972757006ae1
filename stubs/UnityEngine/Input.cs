/*
 * Stand-in for Unity's Input (not Unity's code): the back key, mouse buttons and one touch, with
 * the members the project's files call. A key, button or touch is set through StandInEngine, as a
 * device would set it, and shows on the next frame.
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
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public TouchPhase phase { get; internal set; }
	}

	public static class Input
	{
		// Each key or button's state and the frame on which it last changed.
		internal static readonly Dictionary<object, KeyValuePair<bool, int>> controls = new Dictionary<object, KeyValuePair<bool, int>>();
		internal static Touch touch;
		internal static int touchFrame = -1;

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

		/// <summary>One touch on the frame it was set for, none otherwise.</summary>
		public static int touchCount
		{
			get { return touchFrame == StandInEngine.frameCount ? 1 : 0; }
		}

		public static Touch GetTouch(int index)
		{
			return touch;
		}
	}

	public static partial class StandInEngine
	{
		/// <summary>Presses (down) or releases a key; the next frame sees the change.</summary>
		public static void setKey(KeyCode key, bool down)
		{
			Input.controls[key] = new KeyValuePair<bool, int>(down, frameCount + 1);
		}

		/// <summary>Presses (down) or releases a mouse button; the next frame sees the change.</summary>
		public static void setMouseButton(int button, bool down)
		{
			Input.controls[button] = new KeyValuePair<bool, int>(down, frameCount + 1);
		}

		/// <summary>The next frame sees one touch in this phase.</summary>
		public static void setTouch(TouchPhase phase)
		{
			Input.touch.phase = phase;
			Input.touchFrame = frameCount + 1;
		}
	}
}
