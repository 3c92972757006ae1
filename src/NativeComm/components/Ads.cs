/*
 * Wraps a native ad service. Commands go out through send with an outgoing code, and native
 * replies come back through handleCommand, which maps each result code to a loaded flag or a
 * registered callback. The loaded flags are set only by native status messages and are cleared
 * locally when a show starts, so showInterstitial and showReward succeed only after a status
 * message has reported a loaded ad. rewardAdsAvailable is the only request that sends a request
 * id, and its callback waits in the base registry until the matching reply arrives.
 */
using NativeComm.core;
using System;
using System.Collections.Generic;

using UnityEngine;
using fastJSON;

namespace NativeComm.components
{
	public class Ads : BaseComp
	{
		/// <summary>
		/// Outgoing command codes sent to the native side.
		/// </summary>
		private const int SHOW_ADS = 1;
		private const int HIDE_ADS = 2;
		private const int LOAD_INTERSTITIAL = 3;
		private const int SHOW_INTERSTITIAL = 4; 
		private const int LOAD_REWARD = 5;
		private const int SHOW_REWARD = 6;
		private const int REWARD_ADS_AVAILABLE = 7;

		/// <summary>
		/// Result codes received in handleCommand; their numbers overlap the outgoing codes, so
		/// only the direction tells the two sets apart.
		/// </summary>
		private const int R_INT_AD_STATUS = 1;
		private const int R_INT_AD_SHOW_STATUS = 2;
		private const int R_REWARD_AD_STATUS = 3;
		private const int R_REWARD_AD_SHOW_STATUS = 4;
		private const int R_REWARD_ADS_AVAILABLE = 5;

		private bool intAdLoaded;
		private bool rewardAdLoaded;
		private Action<bool> rewardAdLoadedCB;
		private Action<bool> showCB;
		private Action<bool, bool> showRewardCB;

		public Ads(int commId, NComm nComm) : base(commId, nComm)
		{
		}

		public void setRewardAdLoadedCB(Action<bool> cb)
		{
			this.rewardAdLoadedCB = cb;
		}

		public void setIntAdShowCB(Action<bool> showCB)
		{
			this.showCB = showCB;
		}

		public void setRewardAdShowCB(Action<bool, bool> showRewardCB)
		{
			this.showRewardCB = showRewardCB;
		}

		public bool hasIntAd()
		{
			return intAdLoaded;
		}

		public bool hasRewardAd()
		{
			return rewardAdLoaded;
		}

		public void rewardAdsAvailable(Action<bool> cb)
		{
			// The reply R_REWARD_ADS_AVAILABLE carries this same id back, and handleCommand uses
			// it to fetch and remove cb.
			var reqId = addCallbacks(cb);
			send(REWARD_ADS_AVAILABLE, reqId);
		}
		public void showAds()
		{
			// Request id 0 because no reply is matched to this call.
			send(SHOW_ADS, 0);
		}

		public void hideAds()
		{
			send(HIDE_ADS, 0);
		}

		public void loadInterstitial()
		{
			send(LOAD_INTERSTITIAL, 0);
		}

		public void loadReward()
		{
			// When a reward ad is already loaded, it is reported at once instead of loading again;
			// with no callback registered, a load request is sent even if one is loaded.
			if (rewardAdLoaded && rewardAdLoadedCB != null) {
				rewardAdLoadedCB(true);
			} else {
				send(LOAD_REWARD, 0);
			}
		}

		public bool showInterstitial()
		{
			if (intAdLoaded) {
				// Cleared before sending, so a second call made before the next status message
				// returns false instead of showing twice.
				intAdLoaded = false;
				send(SHOW_INTERSTITIAL, 0);
				return true;
			}

			return false;
		}

		public bool showReward()
		{
			if (rewardAdLoaded) {
				rewardAdLoaded = false;
				send(SHOW_REWARD, 0);
				return true;
			}

			return false;
		}

		public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			switch (command) {
				case R_INT_AD_STATUS:
			    	// An argument of 1 means true and any other value false; for the reward show
			    	// status, arg2 carries the completed flag.
			    	onIntAdStatusChanged(arg1 == 1);
					break;
				case R_INT_AD_SHOW_STATUS:
					onIntAdShowStatus(arg1 == 1);
					break;
				case R_REWARD_AD_STATUS:
					onRewardAdStatusChanged(arg1 == 1);
					break;
				case R_REWARD_AD_SHOW_STATUS:
					onRewardAdShowStatus(arg1 == 1, arg2 == 1);
					break;
				case R_REWARD_ADS_AVAILABLE:
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;
			}
		}

		private void onIntAdStatusChanged(bool status)
		{
			this.intAdLoaded = status;
		}

		private void onRewardAdStatusChanged(bool status)
		{
			this.rewardAdLoaded = status;

			if (rewardAdLoadedCB != null) {
				rewardAdLoadedCB(status);
			}
		}

		private void onIntAdShowStatus(bool status)
		{
			if (showCB != null) {
				showCB(status);
			}
		}

		private void onRewardAdShowStatus(bool status, bool completed)
		{
			if (showRewardCB != null) {
				showRewardCB(status, completed);
			}
		}
	}
}
