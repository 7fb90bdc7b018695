/*
 * Loads a cutscene prefab from an asset bundle and turns on its PlayTimeline component.
 * EnableTimeline starts a coroutine on a manager object that is created on first access and kept
 * across scene loads. The coroutine waits on a PrefabAssetLoader, instantiates the asset and
 * enables a PlayTimeline found on the root object, or else one from its children.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;

namespace GallaLia
{
	public class TimelineManager : MonoBehaviour
	{
		private static TimelineManager _instance;

		public static TimelineManager instance
		{
			get
			{
				if (_instance == null)
				{
					// The manager is built as a new object on first use, so no scene needs to hold
					// one.
					GameObject go = new GameObject("Timeline Manager", typeof(TimelineManager));
					_instance = go.GetComponent<TimelineManager>();
					DontDestroyOnLoad(_instance.gameObject);
				}

				return _instance;
			}
		}

		public void EnableTimeline(string bundle, string timeline)
		{
			StartCoroutine(LoadAndRunTimeline(bundle, timeline));
		}

		private IEnumerator LoadAndRunTimeline(string bundleName, string timelinePath)
		{
			var assetLoader = new GallaLia.Core.AssetBundleManager.PrefabAssetLoader
			(
				bundleName,
				Core.AssetBundleManager.PREFAB_ASSET_ROOT + timelinePath
			);

			yield return assetLoader;

			// If the asset did not load, nothing is instantiated and no timeline starts.
			if (assetLoader.asset != null)
			{
				GameObject cutscene = Instantiate(assetLoader.asset);
				PlayTimeline timeline = cutscene.GetComponent<PlayTimeline>();

				if (timeline == null)
				{
					timeline = cutscene.transform.GetComponentInChildren<PlayTimeline>();
				}

				if (timeline != null)
				{
					timeline.enabled = true;
				}
			}
		}
	}
}
