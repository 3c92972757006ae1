/*
 * Core created lazily by get() behind a private constructor. Each open method opens a store page
 * for a different app through getMarketInfo. It passes that app's own name, two app-id keys and a
 * package id.
 */
using NativeComm.core;


namespace elnebex {
	public class GCore : BaseCore {
		private static GCore instance;
		/// <summary>
		/// Creates the instance on the first call and returns that same instance afterwards.
		/// </summary>
		public static GCore get() {
			if (instance == null) {
				instance = new GCore();
			}
			return instance;
		}
		
		
		
		private GCore() {}
		
		
		public void openCobra() {
			openStorePage(true, true, getMarketInfo("cobrarun", "COBRA_APP_ID_1", "COBRA_APP_ID_2", "com.gallenia.cobra", null, null, null, null));
		}
		
		public void openCosmo() {
			openStorePage(true, true, getMarketInfo("cosmorun", "COSMO_APP_ID_1", "COSMO_APP_ID_2", "com.gallenia.verto", null, null, null, null));
		}
		
		public void openPop() {
			openStorePage(true, true, getMarketInfo("popemall", "POP_APP_ID_1", "POP_APP_ID_2", "com.gallenia.liquid", null, null, null, null));
		}
		
		public void openFrox() {
			openStorePage(true, true, getMarketInfo("frox", "FROX_APP_ID_1", "FROX_APP_ID_2", "com.gallenia.ghost", null, null, null, null));
		}
		
		public void openJump() {
			openStorePage(true, true, getMarketInfo("jumpdrive", "JUMP_APP_ID_1", "JUMP_APP_ID_2", "com.gallenia.nemesis", null, null, null, null));
		}
		
	}
}
