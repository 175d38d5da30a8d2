/*
 * Shares links to the UI through the static ins, which Awake sets, so ins stays null until the
 * object's first frame. It also counts games played.
 */
using UnityEngine;

public class GameStatic : MonoBehaviour {
	public enum GAME_SCREEN {
		GAME_SCREEN
	}

	public static GameStatic ins;
	private static int numberTimePlayGame = 0;

	public MainUI mainUI;
	// Where the score texts over the tiles live.
	public Transform boxScoreArea;
	public GAME_SCREEN currentScreen = GAME_SCREEN.GAME_SCREEN;
	public int numberRevival;

	void Awake(){
		ins = this;
	}

	public static void countNumberTimePlayGame(){
		numberTimePlayGame++;
	}
}
