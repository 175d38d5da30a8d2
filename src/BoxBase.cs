using UnityEngine;
using System.Collections;

/// <summary>
/// Every tile, the start tile and the fail tile. A tile stands on its bottom edge: it covers sizeY above its
/// position. A long tile (one with backObj) spreads its notes along its height, the others sound them at once.
/// </summary>
public class BoxBase : MonoBehaviour {
	public int boxID;
	public float sizeY = GameController.DEFAULT_BOX_SIZE;
	public bool isTouched;
	public bool canTouchLong;
	public float timeDelay;
	public float lastPositionY;
	public HoveringText scoreText;
	public GameObject backObj;

	private GameController gameController;
	private PoolGameObject pool;
	private int numNote;
	private float length;
	private ArrayList notes;
	private ArrayList extraNotes;
	private int numNotePlayed;
	private int numNotePlayedTrack2;
	private bool isInScreen;

	public void setInfo(GameController gameController, PoolGameObject pool){
		this.gameController = gameController;
		this.pool = pool;
	}

	public void initBox(int id, int numNote, float speed, float length, ArrayList notes, ArrayList extraNotes, Vector3 position){
		reset ();
		boxID = id;
		this.numNote = numNote;
		this.length = length;
		this.notes = notes;
		this.extraNotes = extraNotes;
		transform.localPosition = position;
	}

	public void setScaleBox(float sizeY, int numNote){
		this.sizeY = sizeY;
		Transform body = (backObj != null) ? backObj.transform : transform;
		body.localScale = new Vector3 (body.localScale.x, sizeY, body.localScale.z);
	}

	/// <summary>
	/// The first touch of a tile scores once; on a long tile it starts the hold. False when already touched.
	/// </summary>
	public bool touchedBox(float diffY, float containerY){
		if (isTouched) {
			return false;
		}
		isTouched = true;
		if (numNote == GameController.BOX_SQUARE_BONUS) {
			gameController.updateScore (gameController.score + GameController.SCORE_NOTE_BONUS);
			gameController.playAddScoreText (this, GameController.SCORE_NOTE_BONUS);
		} else {
			gameController.updateScore (gameController.score + GameController.SCORE_NOTE_SINGLE);
			canTouchLong = backObj != null;
		}
		return true;
	}

	public void longTouchedBox(float diffY){
		// The finger has reached the top of the tile.
		if (diffY >= sizeY) {
			touchEnd ();
		}
	}

	/// <summary>
	/// Ends a hold: every note sounded after the first scores one more.
	/// </summary>
	public void touchEnd(){
		if (!canTouchLong) {
			return;
		}
		canTouchLong = false;
		int holdScore = numNotePlayed - GameController.SCORE_NOTE_SINGLE;
		gameController.updateScore (gameController.score + holdScore);
		gameController.playAddScoreText (this, holdScore);
	}

	public ArrayList getListNotes(float diffY){
		return takeNotes (notes, ref numNotePlayed, diffY);
	}

	public ArrayList getListNotesTrack2(float diffY){
		return takeNotes (extraNotes, ref numNotePlayedTrack2, diffY);
	}

	// The notes not sounded yet whose place on the tile lies at or below diffY.
	ArrayList takeNotes(ArrayList list, ref int numPlayed, float diffY){
		ArrayList result = new ArrayList ();
		float place = 0;
		for (int i = 0; i < list.Count; i++) {
			MusicNoteData note = (MusicNoteData)list [i];
			if (backObj != null && place * sizeY / length > Mathf.Max (diffY, 0)) {
				break;
			}
			if (i >= numPlayed) {
				result.Add (note);
				numPlayed = i + 1;
			}
			place += note.noteLength;
		}
		return result;
	}

	public void calculateDelay(){
		gameController.calculateDelay (this, "box " + boxID);
		lastPositionY = transform.localPosition.y;
	}

	public float getTopAnchorLocal(){
		return transform.localPosition.y + sizeY;
	}

	// The tile leaves play and counts as passed; the last pass of a round resets every pool.
	public void endMoving(){
		if (scoreText != null) {
			gameController.boxNumPool.backToCache (scoreText.gameObject);
		}
		pool.backToCache (gameObject);
		reset ();
		gameController.countBoxPass ();
	}

	public void reset(){
		isTouched = false;
		canTouchLong = false;
		timeDelay = 0;
		numNotePlayed = 0;
		numNotePlayedTrack2 = 0;
		isInScreen = false;
		scoreText = null;
	}

	public void showBoxSelectedFail(GameController gameController, Vector3 scale, Vector3 position){
		gameObject.SetActive (true);
		transform.localScale = scale;
		transform.position = position;
		// The board's iTween move takes 2 s; the game is over when it ends.
		StartCoroutine (StartCoroutineFunction.playFunctionAfterTime (2, () => {
			gameController.gameOver ();
			gameObject.SetActive (false);
		}));
	}

	void Update(){
		if (gameController == null) {
			return;
		}
		if (!isInScreen && gameController.isTriggerEnterTop (this)) {
			isInScreen = true;
			gameController.countBoxInScreen ();
		}
		if (gameController.isTriggerEnterBottom1 (this)) {
			if (gameController.isPlaying () && !isTouched && numNote != GameController.BOX_SQUARE_BONUS) {
				gameController.showPreGameOverByNoteOver (gameObject, backObj != null);
			} else if (gameController.isPreviewing ()) {
				float diffY = gameController.bottom1Transform.localPosition.y - transform.position.y;
				ArrayList listNotes = getListNotes (diffY);
				if (listNotes.Count > 0) {
					gameController.playListSound (listNotes, this);
				}
				ArrayList listNotesTrack2 = getListNotesTrack2 (diffY);
				if (listNotesTrack2.Count > 0) {
					gameController.playListSound (listNotesTrack2, this, true);
				}
			}
		}
		if (gameController.isTriggerExitBottom1 (this)) {
			endMoving ();
		}
	}
}
