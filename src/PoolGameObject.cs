/*
 * Keeps objects either in use or parked inactive for reuse. getInCache hands back the most
 * recently parked object, activated, or null when none is parked. cacheNew registers an object
 * made elsewhere as in use.
 */
using UnityEngine;
using System.Collections.Generic;

public class PoolGameObject {
	public List<GameObject> listInUse = new List<GameObject>();
	private List<GameObject> listCache = new List<GameObject>();

	public GameObject getInCache(){
		if (listCache.Count == 0) {
			return null;
		}
		GameObject obj = listCache [listCache.Count - 1];
		listCache.RemoveAt (listCache.Count - 1);
		obj.SetActive (true);
		listInUse.Add (obj);
		return obj;
	}

	public void cacheNew(GameObject obj){
		listInUse.Add (obj);
	}

	public void backToCache(GameObject obj){
		// Only objects counted as in use get parked, so returning one twice does nothing.
		if (listInUse.Remove (obj)) {
			obj.SetActive (false);
			listCache.Add (obj);
		}
	}

	public void deleteAllCurrent(){
		// A copy is walked because backToCache removes entries from listInUse.
		foreach (GameObject obj in listInUse.ToArray ()) {
			backToCache (obj);
		}
	}

	public void destroyAll(){
		foreach (GameObject obj in listInUse) {
			Object.Destroy (obj);
		}
		foreach (GameObject obj in listCache) {
			Object.Destroy (obj);
		}
		listInUse.Clear ();
		listCache.Clear ();
	}
}
