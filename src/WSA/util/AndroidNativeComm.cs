/*
 * Uses reflection to find a type's CallStatic overload taking a string and an object array, or
 * returns null if there is none.
 */
using System;
using System.Security.Cryptography;
using fastJSON;
using UnityEngine;
using System.Reflection;

namespace WSA.util
{
	public class AndroidNativeComm
	{
		public static MethodInfo getCallStaticMethod(Type anType)
		{
			return anType.GetMethod("CallStatic", new Type[]{typeof(String), typeof(System.Object[])});
		}
	}
}
