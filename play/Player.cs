/*
 * Builds in code the scene a song screen needs (camera, labels, controller, tile templates) and
 * wires each into the fields of GameStatic, MainUI and GameController. It then turns command lines
 * into frames. Touch commands keep a finger position that frame writes into Input.touches before
 * each EngineLoop.step. The step clears the touches afterwards, so a held finger lasts only
 * because it is written again each frame. The constructor must run before run, which uses the game
 * and mainUI it fills in.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part: builds the scene that the Unity editor would load, wired to the scripts' fields, runs frames and
/// turns typed lines into touches, keys and the screen's button presses.
/// </summary>
public class Player {
	public GameController game;
	public MainUI mainUI;
	/// <summary>
	/// Screen position of the finger held between down and up; null when no finger is down, so
	/// frames then carry no touch.
	/// </summary>
	private Vector2? finger;

	public Player(){
		// Destroys the root objects of any earlier scene and resets the clock, so each Player
		// starts from an empty scene.
		EngineLoop.load ();
		Camera camera = new GameObject ("Main Camera").AddComponent<Camera> ();
		// The camera stays at x and y 0, so world (0, 0) maps to the screen centre (360, 640).
		camera.transform.localPosition = new Vector3 (0, 0, -10);

		GameStatic gameStatic = new GameObject ("GameStatic").AddComponent<GameStatic> ();
		mainUI = gameStatic.gameObject.AddComponent<MainUI> ();
		gameStatic.mainUI = mainUI;
		gameStatic.boxScoreArea = new GameObject ("BoxScoreArea").transform;
		// Label positions are screen pixels on the 720 by 1280 screen, with the origin at the
		// bottom left.
		mainUI.scoreText = label ("score", 360, 1220, "0");
		mainUI.speedText = label ("speed", 620, 1220, "");
		mainUI.bottomInfo = label ("bottom info", 360, 60, "").gameObject;
		mainUI.playerCoinUI = label ("coins", 100, 1220, "Coins", false).gameObject;
		// Labels made inactive appear only when the game turns them on; run checks whether this
		// one is active to tell whether the game is over.
		mainUI.gameOverText = label ("game over", 360, 640, "", false);

		game = new GameObject ("GameController").AddComponent<GameController> ();
		// The game screen opens when a song is chosen.
		game.gameObject.SetActive (false);
		game.mainCamera = camera;
		game.boxsContainer = new GameObject ("BoxsContainer");
		game.defaulBoxPos = new Transform[4];
		// Four lanes at x = -2.34, -0.78, 0.78 and 2.34, each one tile width (1.56) apart, and one
		// default tile height up. They are parented to the container so they move with it.
		for (int i = 0; i < 4; i++) {
			game.defaulBoxPos [i] = at (new GameObject ("BoxPos" + i), -2.34f + 1.56f * i, 2.7f, game.boxsContainer.transform);
		}
		// With the camera's orthographic size of 5, these mark the top and bottom edges of the
		// view.
		game.topTransform = at (new GameObject ("Top"), 0, 5);
		game.bottom1Transform = at (new GameObject ("Bottom1"), 0, -5);

		// prefab takes the object out of the scene, so it gets no Update and serves only as a
		// template to copy.
		game.boxSquarePrefab = EngineLoop.prefab (tile ("square").gameObject);
		game.boxSquareBonusPrefab = EngineLoop.prefab (tile ("bonus").gameObject);
		BoxBase boxLong = tile ("long");
		// The long tile keeps scale 1 on itself and puts the tile size on its back child, which
		// setScaleBox stretches and show measures.
		boxLong.transform.localScale = Vector3.one;
		boxLong.backObj = new GameObject ("back");
		boxLong.backObj.transform.localScale = new Vector3 (1.56f, 2.7f, 1);
		boxLong.backObj.transform.SetParent (boxLong.transform);
		game.boxSquareLongPrefab = EngineLoop.prefab (boxLong.gameObject);
		Text scoreAdd = label ("score text", 0, 0, "");
		// guiText points at the Text on the same object; a copy's field is remapped to the copy's
		// own Text.
		scoreAdd.gameObject.AddComponent<HoveringText> ().guiText = scoreAdd;
		game.boxNumTxtPrefab = EngineLoop.prefab (scoreAdd.gameObject);
		GameObject touchEffect = new GameObject ("touch effect");
		touchEffect.AddComponent<ParticleSystem> ();
		game.touchEffectPrefab = EngineLoop.prefab (touchEffect);

		// The start and fail tiles stay in the scene under the container; the fail tile is hidden
		// until showBoxSelectedFail.
		game.boxSelectedStart = tile ("start");
		game.boxSelectedStart.gameObject.AddComponent<Animator> ();
		game.boxSelectedStart.transform.SetParent (game.boxsContainer.transform);
		game.boxSelectedFail = tile ("fail");
		game.boxSelectedFail.gameObject.SetActive (false);
		game.boxSelectedFail.transform.SetParent (game.boxsContainer.transform);

		game.startTimeCountDown = label ("countdown", 360, 760, "", false).gameObject.AddComponent<TimeCountDown> ();
		game.numRoundText = label ("round", 360, 880, "", false);
		game.numStar1 = label ("star 1", 200, 1120, "*", false).gameObject;
		game.numStar2 = label ("star 2", 360, 1120, "**", false).gameObject;
		game.numStar3 = label ("star 3", 520, 1120, "***", false).gameObject;
		game.buttonQuit = label ("quit", 60, 1220, "Quit", false).gameObject;
		game.effectSnow = new GameObject ("snow");
		game.effectBubble = new GameObject ("bubble");
		game.effectStar = new GameObject ("star");
		game.imageBackground = new GameObject ("background").AddComponent<SpriteRenderer> ();
		game.spriteBackgrounds = Enumerable.Range (0, 4).Select (i => new Sprite { name = "background " + i }).ToArray ();
		// One clip for each of 88 consecutive ids from GameController.START_INDEX_NOTE, named by
		// its id so the printed play line names the note.
		game.ListNotesAudio = Enumerable.Range (GameController.START_INDEX_NOTE, 88).Select (id => new AudioClip { name = id.ToString () }).ToArray ();
		game.Instrument1 = new AudioClip { name = "instrument 1" };
		// One frame lets Awake and Start run on the active new objects. GameController is
		// inactive, so its own Awake waits until "song" activates it.
		EngineLoop.step ();
	}

	Text label(string name, float x, float y, string text, bool active = true){
		Text label = at (new GameObject (name), x, y).gameObject.AddComponent<Text> ();
		label.text = text;
		label.gameObject.SetActive (active);
		return label;
	}

	BoxBase tile(string name){
		BoxBase box = new GameObject (name).AddComponent<BoxBase> ();
		box.transform.localScale = new Vector3 (1.56f, 2.7f, 1);
		return box;
	}

	/// <summary>
	/// The parent is set first so that localPosition is taken relative to it; with no parent, local
	/// and world positions are the same.
	/// </summary>
	Transform at(GameObject obj, float x, float y, Transform parent = null){
		obj.transform.SetParent (parent);
		obj.transform.localPosition = new Vector3 (x, y, 0);
		return obj.transform;
	}

	/// <summary>
	/// Words are split on spaces and empty ones are dropped, so an empty line reaches the default
	/// case. A missing or non-numeric argument throws, and nothing here catches it.
	/// </summary>
	public void run(string line){
		string[] word = line.Trim ().Split (' ', StringSplitOptions.RemoveEmptyEntries);
		switch (word.Length > 0 ? word [0] : "") {
		case "song": game.gameObject.SetActive (true); game.initGame (word [1]); break;
		// Began and Ended fall on two successive frames, and the finger is lifted afterwards.
		case "tap": finger = point (word); frame (TouchPhase.Began); frame (TouchPhase.Ended); finger = null; return;
		case "down": finger = point (word); frame (TouchPhase.Began); return;
		case "move": finger = point (word); frame (TouchPhase.Moved); return;
		// Ended is reported at the last position, which finger still holds.
		case "up": frame (TouchPhase.Ended); finger = null; return;
		case "wait":
			// Seconds times 60 frames, rounded: "wait 0.5" gives 30 frames. A held finger repeats
			// a Stationary touch on each of them.
			for (int i = (int)Math.Round (float.Parse (word [1]) * 60); i > 0; i--) {
				frame ();
			}
			return;
		// The only key is P, and the rest of the line is not read.
		case "key": Input.keysDown.Add (KeyCode.P); break;
		case "suspend": EngineLoop.pause (true); break;
		case "resume": EngineLoop.pause (false); break;
		case "preview": game.startGame (GameController.PREVIEW_MODE); break;
		case "revive":
		case "replay":
			// The buttons of the game-over panel.
			if (!mainUI.gameOverText.gameObject.activeSelf) {
				Console.WriteLine ("the game is not over");
				return;
			}
			// The panel is hidden before revival or replay runs.
			mainUI.gameOverText.gameObject.SetActive (false);
			if (word [0] == "revive") {
				game.revival ();
			} else {
				game.onReplay ();
			}
			break;
		case "faster": game.increaseSpeed (); break;
		case "slower": game.decreaseSpeed (); break;
		case "timescale": game.changeGameSpeed (float.Parse (word [1])); break;
		case "sound": game.playSound (int.Parse (word [1]), float.Parse (word [2])); break;
		case "show": show (); return;
		default: Console.WriteLine ("commands: song ID, tap X Y, down X Y, move X Y, up, wait SECONDS, key p, suspend, resume, preview, revive, replay, faster, slower, timescale X, sound ID MS, show"); return;
		}
		// Commands that break out of the switch get one frame so that their effect runs. Touch
		// commands, wait, show and unknown commands return without one.
		frame ();
	}

	Vector2 point(string[] word){
		return new Vector2 (float.Parse (word [1]), float.Parse (word [2]));
	}

	/// <summary>
	/// With no finger, Input.touches stays as the last step left it (empty), so the frame has no
	/// touch.
	/// </summary>
	void frame(TouchPhase phase = TouchPhase.Stationary){
		if (finger != null) {
			Input.touches = new[] { new Touch { position = finger.Value, phase = phase } };
		}
		EngineLoop.step ();
	}

	void show(){
		// Only active objects still in the scene are listed, so templates and hidden labels are
		// skipped.
		foreach (Text text in Object.FindObjectsOfType<Text> ()) {
			Vector3 p = text.transform.position;
			Console.WriteLine ($"{text.name} \"{text.text}\" at {p.x:0} {p.y:0}");
		}
		foreach (BoxBase box in Object.FindObjectsOfType<BoxBase> ()) {
			// A tile stands on its bottom edge and is centred in x. A 1.56 by 2.7 tile at world
			// (0, 0) prints "x 260..460 y 640..986".
			Transform body = (box.backObj != null) ? box.backObj.transform : box.transform;
			Vector3 low = game.mainCamera.WorldToScreenPoint (box.transform.position - new Vector3 (body.localScale.x / 2, 0));
			Vector3 high = game.mainCamera.WorldToScreenPoint (box.transform.position + new Vector3 (body.localScale.x / 2, body.localScale.y));
			Console.WriteLine ($"{box.name} #{box.boxID} x {low.x:0}..{high.x:0} y {low.y:0}..{high.y:0}{(box.isTouched ? " touched" : "")}");
		}
	}
}
