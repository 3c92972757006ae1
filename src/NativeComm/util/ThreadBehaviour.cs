/*
 * Keeps one hidden Unity component that survives scene loads, calls the asset bundle manager and
 * the action queue every frame, and reports pause, focus and quit to the core as an active state.
 * init must run first: run and setAssetBundleLoader do nothing before it, and waitForSeconds
 * dereferences instance without a check. getInstance reuses a component already in the scene
 * before creating a GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NativeComm.util
{
	using NativeComm.assets;
	using NativeComm.core;
	using WSA.util;

	public class ThreadBehaviour : MonoBehaviour
	{
		private static ThreadBehaviour instance = null;
		
		private AssetBundleManager abMan;
		private BaseCore core;
		private CQueue cq;
		
		private static ThreadBehaviour getInstance(BaseCore bCore)
		{
			if(instance == null)
			{
				instance = FindObjectOfType(typeof(ThreadBehaviour)) as ThreadBehaviour;
				if(instance == null)
				{
					GameObject go = new GameObject("[libThreadNativeBehaviour]");
					go.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.NotEditable;
					instance = go.AddComponent<ThreadBehaviour>();
				}
				// The core is set only when the instance is first found, so later init calls keep
				// the first core.
				instance.setCore(bCore);
			}
			
			return instance;
		}
		
		public static void waitForSeconds(float seconds, Action cb)
		{
			// The callback runs from a coroutine on this component after the delay, in Unity time.
			instance.StartCoroutine(instance.doWait(seconds, cb));
		}

		IEnumerator doWait(float seconds, Action cb)
		{
			yield return new WaitForSeconds(seconds);
			cb();
		}

		public static void init(BaseCore bCore)
		{
			getInstance(bCore);
		}
		
		public static void run(Action a)
		{
			if(instance != null)
			{
				instance.addAction(a);
			}
		}
		
		public static void setAssetBundleLoader(AssetBundleManager abLoader)
		{
			if(instance != null)
			{
				instance.setABLoader(abLoader);
			}
		}
		
		private ThreadBehaviour()
		{
			// The queue is created with the component, so it exists before the first Update.
			cq = new CQueue();
		}
		
		public void setCore(BaseCore core)
		{
			this.core = core;
		}
		
		public void setABLoader(AssetBundleManager abMan)
		{
			this.abMan = abMan;
		}
		
		public void addAction(Action a)
		{
			cq.add(a);
		}
		
		void Awake() 
		{ 	
			DontDestroyOnLoad(transform.gameObject);
		}
		
		
		void Update ()
		{
			// The asset bundle manager is updated before the queued actions are checked in each
			// frame.
			if(abMan != null)
			{
				abMan.onUpdate();
			}
			cq.check();
		}
		
		void OnApplicationPause(bool pauseStatus)
		{
			if(core != null)
			{
				// Pausing (pauseStatus true) marks the core as inactive, and resuming marks it
				// active.
				core.setActiveState(!pauseStatus);
			}
		}
		
		void OnApplicationFocus(bool hasFocus)
		{
			if(core != null)
			{
				core.setActiveState(hasFocus);
			}
		}
		
		void OnApplicationQuit()
		{
			if(core != null)
			{
				core.setActiveState(false);
			}
		}
	}
}
