/*
 * Waits the given seconds of scaled time, then runs the action once.
 */
using UnityEngine;
using System.Collections;

public class StartCoroutineFunction {
	public static IEnumerator playFunctionAfterTime(float time, System.Action action){
		yield return new WaitForSeconds (time);
		action ();
	}
}
