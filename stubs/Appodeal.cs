// Stand-in for the Appodeal ad plug-in (AppodealAds.Unity.Api, AppodealAds.Unity.Common): it shows no ads.
// A rewarded video "plays" at once and tells its listener that it was shown, finished and closed.
namespace AppodealAds.Unity.Common
{
	public interface IRewardedVideoAdListener
	{
		void onRewardedVideoLoaded (bool precache);
		void onRewardedVideoFailedToLoad ();
		void onRewardedVideoShown ();
		void onRewardedVideoFinished (double amount, string name);
		void onRewardedVideoExpired ();
		void onRewardedVideoClosed (bool finished);
	}
}

namespace AppodealAds.Unity.Api
{
	using AppodealAds.Unity.Common;

	public static class Appodeal
	{
		public const int INTERSTITIAL = 1;
		public const int REWARDED_VIDEO = 128;
		static int initialized;
		static IRewardedVideoAdListener rewardedVideoListener;

		public static void initialize (string appKey, int adTypes) { initialized |= adTypes; }

		public static void setRewardedVideoCallbacks (IRewardedVideoAdListener listener) { rewardedVideoListener = listener; }

		/// <summary>
		/// True for a type that was initialized.
		/// </summary>
		public static bool isLoaded (int adType) { return (initialized & adType) == adType; }

		public static bool show (int adType)
		{
			if (!isLoaded (adType))
				return false;
			if (adType == REWARDED_VIDEO && rewardedVideoListener != null) {
				rewardedVideoListener.onRewardedVideoShown ();
				rewardedVideoListener.onRewardedVideoFinished (1, "reward");
				rewardedVideoListener.onRewardedVideoClosed (true);
			}
			return true;
		}
	}
}
