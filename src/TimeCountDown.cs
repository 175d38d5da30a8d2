/*
 * StartRun starts a coroutine that reports each whole second from the given count down to 0. It
 * writes each one to the label's Text unless setUpdateTextFlag turned that off, and calls
 * onDone(true) after 0.
 */
using UnityEngine;
using System.Collections;

// On the countdown label: counts whole seconds down in scaled time.
public class TimeCountDown : MonoBehaviour {
	private bool updateTextFlag = true;

	public void StartRun(int seconds, System.Action<bool> onDone, System.Action<int> onSecond){
		updateTextFlag = true;
		StartCoroutine (run (seconds, onDone, onSecond));
	}

	IEnumerator run(int seconds, System.Action<bool> onDone, System.Action<int> onSecond){
		for (int sec = seconds; sec >= 0; sec--) {
			if (updateTextFlag) {
				setText (sec.ToString ());
			}
			onSecond (sec);
			// There is no wait after 0. With 3, onSecond sees 3, 2, 1 and 0 over three seconds,
			// and onDone follows at once.
			if (sec > 0) {
				yield return new WaitForSeconds (1);
			}
		}
		onDone (true);
	}

	public void setUpdateTextFlag(bool flag){
		updateTextFlag = flag;
	}

	public void setText(string text){
		GetComponent<UnityEngine.UI.Text> ().text = text;
	}
}
