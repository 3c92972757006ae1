/*
 * Stand-in for Unity's math and settings types (not Unity's code): Vector3, Quaternion, Mathf,
 * Random, Color and QualitySettings, with the members the project's files call. A Quaternion keeps
 * its Euler angles, and rotations combine by adding them: exact for turns about one axis, which is
 * what the files' turns are.
 */
using System;

namespace UnityEngine
{
	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero
		{
			get { return new Vector3(0f, 0f, 0f); }
		}

		public static Vector3 up
		{
			get { return new Vector3(0f, 1f, 0f); }
		}

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}
	}

	public struct Quaternion
	{
		private Vector3 euler;

		/// <summary>The angles in degrees, each in [0, 360).</summary>
		public Vector3 eulerAngles
		{
			get { return new Vector3(angle(euler.x), angle(euler.y), angle(euler.z)); }
		}

		public static Quaternion Euler(Vector3 euler)
		{
			return new Quaternion { euler = euler };
		}

		private static float angle(float a)
		{
			a %= 360f;
			return a < 0f ? a + 360f : a;
		}
	}

	public static class Mathf
	{
		public static float Abs(float f)
		{
			return Math.Abs(f);
		}
	}

	public static class Random
	{
		private static readonly System.Random random = new System.Random();

		/// <summary>An int from min up to, but not including, max.</summary>
		public static int Range(int min, int max)
		{
			return random.Next(min, max);
		}

		public static float Range(float min, float max)
		{
			return min + (float)random.NextDouble() * (max - min);
		}
	}

	public struct Color
	{
		public float r, g, b, a;
	}

	public static class QualitySettings
	{
		private static int level;

		public static int GetQualityLevel()
		{
			return level;
		}

		public static void SetQualityLevel(int index, bool applyExpensiveChanges)
		{
			level = index;
		}
	}
}
