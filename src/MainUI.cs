/*
 * Writes the score, speed, song name and game-over summary into the labels it is given. Only
 * updateScore animates: it pops the score to 1.2 times size and tweens it back over 0.1 s.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class MainUI : MonoBehaviour {
	public GameObject playerCoinUI;
	// Holds the Text with the song's name.
	public GameObject bottomInfo;
	public Text scoreText;
	public Text speedText;
	// The game-over panel.
	public Text gameOverText;

	public void updateScore(int score, bool animate){
		scoreText.text = score.ToString ();
		if (animate) {
			scoreText.transform.localScale = new Vector3 (1.2f, 1.2f, 1);
			scoreText.transform.DOScale (Vector3.one, 0.1f);
		}
	}

	public void updateSpeedInfo(float speed){
		speedText.text = "Speed " + speed;
	}

	public void updateBottomInfo(string songName, string songID){
		// The Text is taken from bottomInfo, which must carry one.
		bottomInfo.GetComponent<Text> ().text = songName;
	}

	public void showGameOver(string songName, int score, int star, string songID, float speed){
		// The host's revive and replay commands act only while this panel is active.
		gameOverText.gameObject.SetActive (true);
		gameOverText.text = songName + "  Score " + score + "  Stars " + star + "  Speed " + speed;
	}
}
