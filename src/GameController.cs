/*
 * Runs one session of a falling-tile music game: note data from musicController becomes pooled
 * boxes that scroll down with boxsContainer, and touches on them play pooled AudioSources with
 * timing correction. Update branches on gameState: PREPARING waits for a tap on boxSelectedStart,
 * PLAYING and PREVIEWING advance currentTimeMusic, generate and scroll boxes and hit-test touches,
 * and PAUSE idles. countBoxInScreen and countBoxPass feed the counters that throttle generation,
 * award stars with speed increases and, once every generated box has passed, switch between bonus
 * time and the next round. initGame must run before anything that reads musicController.levelData.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;
using System.Collections.Generic;

public class GameController : MonoBehaviour {

	// Game Sound
	public AudioClip[] ListNotesAudio;
	/// <summary>
	/// Fallback clip for note ids outside START_INDEX_NOTE..END_INDEX_NOTE, pitched by _playSound;
	/// it is also the initial clip of every sound object getSound creates.
	/// </summary>
	public AudioClip Instrument1;
	/// <summary>
	/// Base volume that CurrentVol is restored to after the fail sound and one-off sounds
	/// temporarily raise it.
	/// </summary>
	public const float Vol1 = 0.85f;
	public AudioClip Instrument2;
	/// <summary>
	/// Shifts the pitch exponent for Instrument1 in _playSound; Start also copies it into
	/// OctaveOffset.
	/// </summary>
	public int Inst1Offset = -9;
	public int Inst2Offset = -12;
	public float Vol2 = 0.5f;
	public AudioClip Instrument3;
	public int Inst3Offset = -21;
	public float Vol3 = 0.5f;
	/// <summary>
	/// Volume read by _playSound at the moment of playing; callers that want another level set it,
	/// play, then put Vol1 back.
	/// </summary>
	private float CurrentVol;
	[SerializeField]
	private int OctaveOffset;
	public int TransposeOffset;

	public float boxMoveUp;
	/// <summary>
	/// The star icon is hidden after its pop animation only if currentTimeMusic has passed this
	/// value.
	/// </summary>
	public float timeWaitNextBox;

	public GameObject worldGame;
	public GameObject worldCanvas;
	public GameObject boxsContainer;
	public GameObject boxSquarePrefab;
	public GameObject boxSquareBonusPrefab;
	public GameObject boxSquareLongPrefab;
	public GameObject boxNumTxtPrefab;
	public GameObject touchEffectPrefab;

	/// <summary>
	/// Lane anchors; _getBoxPos draws indices 0 to 3, so at least four entries are required.
	/// </summary>
	public Transform[] defaulBoxPos;
	public Camera mainCamera;
	/// <summary>
	/// Each pool's listInUse is the set of live boxes that getBoxTouched and showPreGameOver scan.
	/// </summary>
	public PoolGameObject boxSquarePool = new PoolGameObject();
	public PoolGameObject boxSquareLongPool = new PoolGameObject();
	public PoolGameObject boxSquareBonusPool = new PoolGameObject();
	public PoolGameObject boxNumPool = new PoolGameObject();
	public PoolGameObject touchEffectPool = new PoolGameObject();
	/// <summary>
	/// One cached wait object reused by every backToPoolEffect coroutine instead of allocating per
	/// touch.
	/// </summary>
	private WaitForSeconds waitTouchEffect = new WaitForSeconds(1f);

	public BoxBase boxSelectedFail;
	public BoxBase boxSelectedStart;

	public int score = 0;

	public int currentStar;

	public const int SCORE_NOTE_SINGLE = 1;
	public const int SCORE_NOTE_BONUS = 5;
	public const int NUMBER_NOTE_BONUS = 30;

	/// <summary>
	/// Upper bound on boxes generated but not yet reported on screen before playMusic fetches more
	/// notes.
	/// </summary>
	public const int NUMBER_NOTE_GEN_BEFORE = 5;

	public const int TOTAL_NOTE_ABS_PER_SONG = 800;

	/// <summary>
	/// State codes for startGame: 0 scrolls at once, NEXT_ROUND_STATE and NEXT_BONUS_TIME run the
	/// countdown with a label, PREVIEW_MODE enters PREVIEWING.
	/// </summary>
	public const int NEXT_ROUND_STATE = 1;
	public const int NEXT_BONUS_TIME = 2;
	public const int PREVIEW_MODE = 99;

	public static int BOX_SQUARE = 1;
	public static int BOX_CIRCLE = 2;
	public static int BOX_TRIANGLE = 3;
	public static int BOX_BALL_ADDED = 4;
	public static int BOX_DIAMOND = 5;

	/// <summary>
	/// Inclusive note id range backed by ListNotesAudio, so id 21 maps to element 0 and id 108 to
	/// element 87.
	/// </summary>
	public static int START_INDEX_NOTE = 21;
	public static int END_INDEX_NOTE = 108;

	/// <summary>
	/// numNote value that makes getBox use the bonus pool; a note id equal to its negative is
	/// silent in _playSound.
	/// </summary>
	public static int BOX_SQUARE_BONUS = 999;

	public const float DEFAULT_BOX_SPEED = 9;
	public const float DEFAULT_BOX_SIZE = 2.7f;
	/// <summary>
	/// Boxes shorter than this use the single-box pool even when numNote is greater than 1.
	/// </summary>
	public const float DEFAULT_BOX_SIZE_OF_NOTE_SINGLE = 4;

	public enum GAME_STATE {
		NONE, PREPARING, PLAYING, PAUSE, GAME_OVER,PRE_GAME_OVER,PREVIEWING
	}

	public GAME_STATE gameState = GAME_STATE.PREPARING;

	public int maxRound = 3;

	/// <summary>
	/// Boxes generated since the last reset; box ids given in generateBox start at 1 from this
	/// count.
	/// </summary>
	private int numBoxGen = 0;
	/// <summary>
	/// Compared with numBoxGen to find how many generated boxes have not yet appeared.
	/// </summary>
	private int numBoxInScreen = 0;
	/// <summary>
	/// numBoxPass counts passes in the current round or bonus; totalNumBoxPass spans rounds, skips
	/// bonus boxes and drives the star level.
	/// </summary>
	private int numBoxPass = 0;
	private int totalNumBoxPass = 0;

	/// <summary>
	/// Lanes used by the previous batch, excluded when picking lanes for the next batch so
	/// consecutive rows do not repeat a lane; -1 means none.
	/// </summary>
	private int lastBoxPos1 = 1;
	private int lastBoxPos2 = -1;
	/// <summary>
	/// Lanes picked for the batch being generated; playMusic copies them to lastBoxPos1/2 after the
	/// batch.
	/// </summary>
	private int currentBoxPos1 = -1;
	private int currentBoxPos2 = -1;

	private int currentRound = 1;

	private float currentTime = 0;

	private bool isBonusTime = false;

	/// <summary>
	/// Scroll speed in world units per second; also divides the timing offsets, so faster scrolling
	/// shortens sound leads and note lengths.
	/// </summary>
	public float boxSpeed;
	/// <summary>
	/// Height of the first box of the previous batch; the next batch's first box is placed this far
	/// above lastTransformNote.
	/// </summary>
	private float lastScaleY;

	private bool isNoteMoving;
	private GameObject lastObjectTouched;
	private Transform lastTransformNote;

	/// <summary>
	/// Seconds since play began in this state; boxes only scroll once it exceeds
	/// timeWaitBeforStart.
	/// </summary>
	public float currentTimeMusic = 0;
	/// <summary>
	/// Throttle timer for playMusic while boxes are still pending off screen.
	/// </summary>
	private float currentTimeCheckGen = 0;
	public const float TIME_CHECK_GEN_NOTE = 0.2f;
	/// <summary>
	/// Set by startGame and cleared on replay or revival; on app resume it decides whether the
	/// countdown is rerun.
	/// </summary>
	private bool isStartGame;

	public MusicController musicController;

	public TimeCountDown startTimeCountDown;

	public UnityEngine.UI.Text numRoundText;

	public GameObject numStar1;
	public GameObject numStar2;
	public GameObject numStar3;

	public GameObject buttonQuit;

	public GameObject effectSnow;
	public GameObject effectBubble;
	public GameObject effectStar;

	public HoveringText textScoreAdd;

	public SpriteRenderer imageBackground;
	public Sprite[] spriteBackgrounds;

	public Transform bottom1Transform;
	public Transform topTransform;

	public UnityEngine.Audio.AudioMixerGroup mixer;
	private PoolGameObject soundsPool;

	/// <summary>
	/// Base sound lead in seconds at starting speed, scaled by GetTrueSpeed()/boxSpeed;
	/// TIME_OFFSET_FIX_DELTA is the dead zone and step by which calculateDelay shrinks corrections.
	/// </summary>
	public const float TIME_OFFSET_FIX = 0.05f;
	public const float TIME_OFFSET_FIX_DELTA = 0.03f;
	/// <summary>
	/// Correction in seconds for the latest hit; lastTimePlay is when that hit's sound is due,
	/// lastTimeHaveSound when any sound last played.
	/// </summary>
	private float timeDelay;
	private BoxBase lastBoxPlay;
	/// <summary>
	/// Top of the last box hit; a touch missing every box counts as a miss only above this line, so
	/// taps below the last hit are ignored.
	/// </summary>
	private float safePositionY;
	private float lastTimePlay;
	public const float TIME_RESET_DELAY = 0.25f;
	private float lastTimeHaveSound;
	/// <summary>
	/// Publishes the instance through the static THIS and caps the frame rate at 60.
	/// </summary>
	void Awake () {
		THIS = this;
		Application.targetFrameRate=60;
	}
		
	public float timeOffset = 0.6f;

	/// <summary>
	/// Seconds of lead-in before scrolling; the countdown counts from one less and then waits one
	/// more second.
	/// </summary>
	public int timeWaitBeforStart = 4;

	/// <summary>
	/// Fits the camera to the screen width: an orthographic half-width equals size times aspect, so
	/// size 3.125/aspect keeps 3.125 world units either side. At aspect 0.5625 the size becomes
	/// about 5.56, and the top and bottom markers are rescaled by the same ratio.
	/// </summary>
	void Start () {
		float lastSize = mainCamera.orthographicSize;
		mainCamera.orthographicSize = 3.125f / mainCamera.aspect;
		float newSize = mainCamera.orthographicSize;
		onSizeChange(lastSize,newSize);
		soundsPool = new PoolGameObject ();
		CurrentVol = Vol1;
		OctaveOffset = Inst1Offset;
	}

	/// <summary>
	/// Moves the markers proportionally with the camera size so they stay at the same screen
	/// fraction; lastSize must be non-zero.
	/// </summary>
	void onSizeChange(float lastSize, float newSize){
		bottom1Transform.localPosition = bottom1Transform.localPosition * newSize / lastSize;
		topTransform.localPosition = topTransform.localPosition * newSize / lastSize;
	}

	private float gameSpeed = 1;
	/// <summary>
	/// Changes Time.timeScale, which also scales Time.deltaTime and WaitForSeconds across the game;
	/// returns false for an unchanged or non-positive speed.
	/// </summary>
	public bool changeGameSpeed(float speed){
		if (gameSpeed != speed && speed > 0){
			Time.timeScale = speed;
			gameSpeed = speed;
			return true;
		} else {
			return false;
		}
	}

	public static GameController THIS;

	/// <summary>
	/// Ends a bonus period: bumps round and speed, reapplies star icon and effects for the current
	/// star, deactivates pooled boxes, and starts the labelled countdown. isBonusTime is cleared
	/// first so playMusic requests regular notes for the new round.
	/// </summary>
	public void startNextRound(){
		isBonusTime = false;
		currentRound++;
		boxSpeed++;
		updateNumStarUI (currentStar);
		updateEffectByStar (currentStar);
		_resetBox ();
		boxSelectedStart.gameObject.SetActive (false);
		startGame (NEXT_ROUND_STATE);
		GameStatic.ins.mainUI.playerCoinUI.SetActive (isBonusTime);
	}

	/// <summary>
	/// Same reset as a new round but with isBonusTime set, so playMusic requests bonus notes and
	/// the coin UI shows.
	/// </summary>
	public void startBonusTime(){
		_resetBox ();
		isBonusTime = true;
		boxSelectedStart.gameObject.SetActive (false);
		startGame (NEXT_BONUS_TIME);
		GameStatic.ins.mainUI.playerCoinUI.SetActive (isBonusTime);
	}

	/// <summary>
	/// Fetches the next batch of notes and spawns its boxes. While generated boxes are still off
	/// screen it checks only every 0.2 seconds; otherwise every call. A batch is fetched only if
	/// the song has notes left and fewer than five are pending, e.g. 10 generated and 6 on screen
	/// leaves 4 pending, so one more batch is allowed.
	/// </summary>
	private void playMusic(){
		currentTimeCheckGen+= Time.deltaTime;
		if (numBoxGen - numBoxInScreen > 0 && currentTimeCheckGen < TIME_CHECK_GEN_NOTE){
			return;
		}
		currentTimeCheckGen = 0;
		if (numBoxGen < musicController.levelData.numNote && numBoxGen - numBoxInScreen < NUMBER_NOTE_GEN_BEFORE){
			ArrayList notesObject = musicController.getNextNotes(isBonusTime);
			if (notesObject != null){
				int index = 0;
				// Index 0 of a batch is the row's main box; later entries share its height in
				// other lanes, which _getBoxPos and generateBox rely on.
				foreach (Hashtable noteObject in notesObject) {
					ArrayList notes = (ArrayList) noteObject ["notes"];
					ArrayList extranotes = (ArrayList) noteObject ["extra_notes"];
					int num = (int)noteObject ["num"];
					// Values are converted through their string form so any boxed numeric type in
					// the table can be read as float.
					float length = float.Parse(noteObject ["length"].ToString());
					float speed = float.Parse(noteObject ["speed"].ToString());
					float sizeY = float.Parse(noteObject ["size_y"].ToString());
					generateBox (notes,extranotes,num,length,speed,sizeY,index);
					index++;
				}
				// Only after a whole batch do its lanes become the ones the next batch must avoid.
				lastBoxPos1 = currentBoxPos1;
				lastBoxPos2 = currentBoxPos2;
				currentBoxPos1 = -1;
				currentBoxPos2 = -1;
			}
		}
	}

	/// <summary>
	/// Takes a cached sound object or builds a new AudioSource routed to the mixer;
	/// backSoundToCache returns it after playback.
	/// </summary>
	GameObject getSound(){
		GameObject obj = soundsPool.getInCache ();
		if (obj == null){
			obj = new GameObject ();
			obj.AddComponent<AudioSource> ();
			obj.GetComponent<AudioSource> ().clip = Instrument1;
			obj.GetComponent<AudioSource> ().outputAudioMixerGroup = mixer;
			soundsPool.cacheNew (obj);
			obj.name = "Sound" + soundsPool.listInUse.Count;
		}
		return obj;
	}

	/// <summary>
	/// The P key pauses only from PLAYING; from any other state, including PREPARING, it sets
	/// PLAYING.
	/// </summary>
	void Update() {
		if (Input.GetKeyDown (KeyCode.P)) {
			if (isPlaying()) {
				gameState = GAME_STATE.PAUSE;
			} else {
				gameState = GAME_STATE.PLAYING;
			}
		}
		if (gameState == GAME_STATE.PLAYING || gameState == GAME_STATE.PREVIEWING) {
			currentTimeMusic += Time.deltaTime;
			playMusic ();

			if (currentTimeMusic > timeWaitBeforStart) {
				isNoteMoving = true;
				// Boxes are children of the container, so moving it scrolls every box at boxSpeed
				// units per second.
				boxsContainer.transform.localPosition += (boxSpeed * Vector3.down) * Time.deltaTime;
				if (gameState == GAME_STATE.PLAYING) {
					int tc = Input.touchCount;
					if (tc > 0) {
						ArrayList touched = new ArrayList ();
						for (int i = 0; i < tc; i++) {
							Touch t = Input.GetTouch (i);
							TouchPhase phase = t.phase;
							Vector3 mousePosWorld = mainCamera.ScreenToWorldPoint (t.position);
							Vector2 mousePos2D = new Vector2 (mousePosWorld.x, mousePosWorld.y);
							// Converts the touch to container space: y becomes the distance from
							// the container, e.g. container at -20 and touch at 3 gives 23,
							// comparable to box local positions.
							Vector3 mousePosDes = new Vector3 (mousePosWorld.x, Mathf.Abs (boxsContainer.transform.localPosition.y - mousePosWorld.y), 0);
							addTouchEffect (mousePosWorld);
							BoxBase boxTouched = null;
							switch (phase) {
							case TouchPhase.Began:
								boxTouched = getBoxTouched (mousePosDes, false);
								if (boxTouched != null) {
									// Records the top of this box so later misses below it are not
									// treated as a wrong tap.
									safePositionY = boxTouched.getTopAnchorLocal ();
									handleTouchOnNote (boxTouched, i, mousePosDes);
									touched.Add (boxTouched.gameObject);
								} else {
									if (mousePosDes.y > safePositionY) {
										showPreGameOver (mousePos2D);
									}
								}
								break;
							case TouchPhase.Moved:
							case TouchPhase.Stationary:
								// Held fingers only test long boxes, and isTouchedBox then accepts
								// boxes already touched so a hold keeps sounding.
								boxTouched = getBoxTouched (mousePosDes, true);
								if (boxTouched != null) {
									handleLongTouchedOnNote (boxTouched, i, mousePosDes);
									touched.Add (boxTouched.gameObject);
								}
								break;
							case TouchPhase.Ended:
								boxTouched = getBoxTouched (mousePosDes, false);
								if (boxTouched != null) {
									handleTouchEndOnNote (boxTouched.gameObject, i);
								}
								break;
							case TouchPhase.Canceled:
								break;
							default:
								break;
							}
						}

						// A box held last frame but not found under any finger this frame gets
						// touchEnd, which covers a finger sliding off a long box.
						foreach (GameObject obj in touchedBoxs) {
							if (obj == null || obj.GetComponent<BoxBase> () == null) {
								continue;
							}
							bool existed = false;
							BoxBase heldBox = obj.GetComponent<BoxBase> ();
							foreach (GameObject touchedObj in touched) {
								BoxBase touchedBox = touchedObj.GetComponent<BoxBase> ();
								if (touchedBox.boxID == heldBox.boxID) {
									existed = true;
									break;
								}
							}
							if (!existed) {
								heldBox.touchEnd ();
							}
						}
						// This frame's hits become the held set compared against on the next
						// frame.
						touchedBoxs = touched;
					} else {
						touchedBoxs.Clear ();
					}
				}
			}
		} else if (gameState == GAME_STATE.PREPARING) {
			playMusic ();
			int tcp = Input.touchCount;
			if (tcp > 0) {
				Touch t = Input.GetTouch (0);
				TouchPhase phase = t.phase;
				Vector3 mousePosWorld = mainCamera.ScreenToWorldPoint (t.position);
				Vector3 mousePosDes = new Vector3 (mousePosWorld.x, Mathf.Abs (boxsContainer.transform.position.y - mousePosWorld.y), 0);
				addTouchEffect (mousePosWorld);
				switch (phase) {
				case TouchPhase.Began:
					// In PREPARING only a tap on the start tile begins play, using its
					// container-relative position.
					if (isTouchedBox (mousePosDes, boxSelectedStart)) {
						startGame ();
					}
					break;
				}
			}
		} else if (gameState == GAME_STATE.PAUSE) {
			if (Input.GetMouseButton (0)) {
				Vector3 mousePos = mainCamera.ScreenToWorldPoint (Input.mousePosition);
				handleTouch (mousePos);
			}
		}
	}

	/// <summary>
	/// Backgrounding the game screen while playing or preparing pauses it. On return a paused game
	/// drops to PREPARING; if a game had started, the countdown is rerun (state 4 shows no label)
	/// and its end sets PLAYING, otherwise the start tile is awaited.
	/// </summary>
	void OnApplicationPause(bool pauseStatus) {
		if (pauseStatus) {
			if (GameStatic.ins.currentScreen == GameStatic.GAME_SCREEN.GAME_SCREEN) {
				if (isPlaying () || isPreparing ()) {
					gameState = GAME_STATE.PAUSE;
				}
			}
		} else {
			if (GameStatic.ins.currentScreen == GameStatic.GAME_SCREEN.GAME_SCREEN) {
				if (gameState == GAME_STATE.PAUSE) {
					gameState = GAME_STATE.PREPARING;
					if (isStartGame) {
						StartCoroutine (_playPreGame (4));
					}
				}
			}
		}
	}

	private void PauseGame(){
		gameState = GAME_STATE.PAUSE;
	}

	private void ResumeGame(){
		gameState = GAME_STATE.PLAYING;
	}

	/// <summary>
	/// Converts a world point to container space and hit-tests the live boxes.
	/// </summary>
	void handleTouch(Vector3 mousePosWorld) {
		Vector3 mousePosDes = new Vector3 (mousePosWorld.x, Mathf.Abs (boxsContainer.transform.localPosition.y - mousePosWorld.y), 0);
		BoxBase boxTouched = getBoxTouched (mousePosDes);
	}

	/// <summary>
	/// Long boxes are checked first, so where boxes overlap a long box wins; with isOnlyLongNote
	/// the single and bonus pools are skipped.
	/// </summary>
	private BoxBase getBoxTouched(Vector3 pos,bool isOnlyLongNote=false){
		foreach (GameObject obj in boxSquareLongPool.listInUse) {
			BoxBase boxBase = obj.GetComponent<BoxBase>();
			if (isTouchedBox (pos, boxBase, isOnlyLongNote)) {
				return boxBase;
			}
		}

		if (!isOnlyLongNote) {
			foreach (GameObject obj in boxSquarePool.listInUse) {
				BoxBase boxBase = obj.GetComponent<BoxBase>();
				if (isTouchedBox (pos, boxBase, isOnlyLongNote)) {
					return boxBase;
				}
			}

			foreach (GameObject obj in boxSquareBonusPool.listInUse) {
				BoxBase boxBase = obj.GetComponent<BoxBase>();
				if (isTouchedBox (pos, boxBase, isOnlyLongNote)) {
					return boxBase;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// The hit area is 1.1 either side of the box x and from 0.5 below its bottom to 0.5 above its
	/// top. A box at (0.8, 10) with sizeY 2 accepts x from -0.3 to 1.9 and y from 9.5 to 12.5.
	/// Unless only long boxes are wanted, an already touched box is rejected.
	/// </summary>
	private bool isTouchedBox(Vector3 pos, BoxBase boxBase, bool isOnlyLongNote = false){
		if (boxBase.transform.localPosition.x - 1.1f <= pos.x) {
			if (boxBase.transform.localPosition.x + 1.1f >= pos.x) {
				if (boxBase.transform.localPosition.y - 0.5f <= pos.y) {
					if (boxBase.transform.localPosition.y + boxBase.sizeY + 0.5f >= pos.y) {
						if (!isOnlyLongNote) {
							if (boxBase.isTouched == false) {
								return true;
							}
						} else {
							return true;
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Variant taking a physics hit: the offset is measured from the hit point to the box's world
	/// position, and the delay is computed only when notes come back.
	/// </summary>
	void handleTouchOnNote(GameObject boxObj,int index,RaycastHit2D hit){
		BoxBase boxBase = boxObj.GetComponent<BoxBase> ();
		float diffY = hit.point.y - boxObj.transform.position.y;
		if(boxBase.touchedBox (diffY, boxsContainer.transform.position.y)){
			ArrayList listNotes = boxBase.getListNotes(diffY);
			if (listNotes.Count > 0) {
				boxBase.calculateDelay();
				playListSound (listNotes,boxBase);
			}
		}

		lastObjectTouched = boxObj;
	}

	/// <summary>
	/// diffY is the touch height above the box bottom. The delay is computed before either track
	/// plays so both use the same box.timeDelay; the second track plays at reduced volume.
	/// </summary>
	void handleTouchOnNote(BoxBase boxBase,int index,Vector3 posTouched){
		float diffY = posTouched.y - boxBase.transform.localPosition.y;
		if(boxBase.touchedBox (diffY, boxsContainer.transform.localPosition.y)){
			boxBase.calculateDelay ();

			ArrayList listNotes = boxBase.getListNotes(diffY);
			if (listNotes.Count > 0) {
				playListSound (listNotes,boxBase);
			}
			ArrayList listNotesTrack2 = boxBase.getListNotesTrack2(diffY);
			if (listNotesTrack2.Count > 0) {
				playListSound (listNotesTrack2,boxBase,true);
			}
		}

		lastObjectTouched = boxBase.gameObject;
	}

	/// <summary>
	/// Long holds act only while the box allows them; the offset along the box selects which notes
	/// sound.
	/// </summary>
	void handleLongTouchedOnNote(GameObject boxObj,int index, RaycastHit2D hit){
		BoxBase boxBase = boxObj.GetComponent<BoxBase> ();
		if (boxBase.canTouchLong) {
			float diffY = hit.point.y - boxObj.transform.position.y;
			boxBase.longTouchedBox (diffY);

			ArrayList listNotes = boxBase.getListNotes (diffY);
			if (listNotes.Count > 0) {
				playListSound (listNotes,boxBase);
			}
		}
	}

	/// <summary>
	/// Container-space version used by Update; the delay is recomputed only when the hold reaches
	/// new notes.
	/// </summary>
	void handleLongTouchedOnNote(BoxBase boxBase,int index, Vector3 posTouched){
		if (boxBase.canTouchLong) {
			float diffY = posTouched.y - boxBase.transform.localPosition.y;
			boxBase.longTouchedBox (diffY);

			ArrayList listNotes = boxBase.getListNotes (diffY);
			if (listNotes.Count > 0) {
				boxBase.calculateDelay ();
				playListSound (listNotes,boxBase);
			}
		}
	}

	/// <summary>
	/// Ends the hold and drops the box from the held set so the next frame does not end it again.
	/// </summary>
	void handleTouchEndOnNote(GameObject boxObj,int index){
		if (boxObj != null) {
			BoxBase boxBase = boxObj.GetComponent<BoxBase> ();
			boxBase.touchEnd ();
			lastObjectTouched = null;
			if (touchedBoxs.Contains(boxObj)) {
				touchedBoxs.Remove (boxObj);
			}
		}
	}

	#region Touch Play

	/// <summary>
	/// Aligns this hit's sound with the rhythm implied by box spacing. Boxes within 1 unit of the
	/// last played one sound at its time; otherwise the due time is lastTimePlay plus gap/boxSpeed.
	/// E.g. lastTimePlay 10.0, gap 4.5, speed 9 gives 10.5; at now 10.45 the delay is 0.05, shrunk
	/// by 0.03 to 0.02. Delays within 0.03 become 0, and the floor of -offset+0.001 keeps the total
	/// lead in playListSound from going negative.
	/// </summary>
	public void calculateDelay(BoxBase boxBase, string debugInfo){
		if (lastBoxPlay != null) {
			float offset = TIME_OFFSET_FIX * GetTrueSpeed() / boxSpeed;
			if (Mathf.Abs (boxBase.transform.localPosition.y - lastBoxPlay.lastPositionY) < 1) {
				timeDelay = lastTimePlay - Time.timeSinceLevelLoad;
			} else {
				timeDelay = lastTimePlay + ((boxBase.transform.localPosition.y - lastBoxPlay.lastPositionY) / boxSpeed) - Time.timeSinceLevelLoad;
				// After more than TIME_RESET_DELAY without a sound, timing from before the
				// silence is stale and the hit gets no correction.
				if (Time.timeSinceLevelLoad - lastTimeHaveSound > TIME_RESET_DELAY) {
					timeDelay = 0;
				}
			}
			float absTimeDelay = Mathf.Abs (timeDelay);
			if (absTimeDelay > TIME_OFFSET_FIX_DELTA) {
				if (timeDelay > 0) {
					timeDelay -= TIME_OFFSET_FIX_DELTA;
				} else {
					timeDelay +=  TIME_OFFSET_FIX_DELTA;
				}
			} else {
				timeDelay = 0;
			}
			if (timeDelay < -offset) {
				timeDelay = -offset + 0.001f;
			}
			lastTimePlay = Time.timeSinceLevelLoad + timeDelay;
			boxBase.timeDelay = timeDelay;
		} else {
			// The first hit after a reset has no reference and only sets the timing base.
			lastTimePlay = Time.timeSinceLevelLoad ;
		}

		lastBoxPlay = boxBase;
	}


	#endregion

	/// <summary>
	/// Equals the starting boxSpeed set by resetSpeed, so GetTrueSpeed()/boxSpeed is 1 at the start
	/// and falls as speed rises, e.g. 8/10 = 0.8.
	/// </summary>
	public float GetTrueSpeed(){
		return 8 + musicController.levelData.offsetSpeed;
	}

	/// <summary>
	/// Total lead is the scaled base offset plus the box's correction; 0.001 or less plays at once,
	/// anything larger is deferred by a coroutine.
	/// </summary>
	public void playListSound(ArrayList listNote,BoxBase box, bool isExtra = false) {
		float offsetTime = TIME_OFFSET_FIX * GetTrueSpeed() / boxSpeed + box.timeDelay;
		if (offsetTime <= 0.001) {
			foreach (MusicNoteData note in listNote) {
				playSound (note, isExtra);
			}
		} else {
			StartCoroutine (playListSoundCor (listNote, offsetTime, isExtra));
		}
	}

	/// <summary>
	/// WaitForSeconds follows Time.timeScale, so the delay stretches with changeGameSpeed.
	/// </summary>
	private IEnumerator playListSoundCor(ArrayList listNote,float delayTime, bool isExtra = false) {
		yield return new WaitForSeconds (delayTime);
		foreach (MusicNoteData note in listNote) {
			playSound (note, isExtra);
		}
	}

	/// <summary>
	/// One-off sound at 0.95 volume; length is in milliseconds and CurrentVol is restored to Vol1
	/// afterwards.
	/// </summary>
	public void playSound(int id,float length) {
		CurrentVol = 0.95f;
		_playSound (id,length);
		CurrentVol = Vol1;
		lastTimeHaveSound = Time.timeSinceLevelLoad;
	}

	private void playSound(MusicNoteData note, bool isExtra = false) {
		// Note length is scaled by starting speed over current speed, so faster scrolling shortens
		// each sustain.
		_playSound (note.id, note.noteLength * GetTrueSpeed() / boxSpeed, isExtra);
		lastTimeHaveSound = Time.timeSinceLevelLoad;
	}

	/// <summary>
	/// In-range ids take their own clip at pitch 1; others reuse Instrument1 pitched by
	/// 2^((id-45-Inst1Offset)/12), so with offset -9, id 36 gives pitch 1 and id 48 gives 2. Volume
	/// is set on every play, which matters because a reused source was faded to 0; extra notes play
	/// 0.4 lower, e.g. 0.45 for 0.85.
	/// </summary>
	private void _playSound(int id, float length, bool isExtra = false){
		if (id == -BOX_SQUARE_BONUS) {
			return;
		}
		GameObject soundObj = getSound ();
		if (soundObj.GetComponent<AudioSource> ().isPlaying) {
			soundObj.GetComponent<AudioSource> ().Stop ();
		}
		if (id >= START_INDEX_NOTE && id <= END_INDEX_NOTE) {
			soundObj.GetComponent<AudioSource> ().pitch = 1;
			soundObj.GetComponent<AudioSource> ().clip = ListNotesAudio [id - START_INDEX_NOTE];
		} else {
			Debug.LogWarning ("PLAY UNWANT NOTE ID " + id);
			soundObj.GetComponent<AudioSource> ().clip = Instrument1;
			soundObj.GetComponent<AudioSource> ().pitch = Mathf.Pow (2, (id - 45 - Inst1Offset) / 12f);
		}

		soundObj.GetComponent<AudioSource> ().volume = isExtra ? CurrentVol - 0.4f : CurrentVol;

		soundObj.GetComponent<AudioSource> ().Play ();
		StartCoroutine (backSoundToCache(soundObj,length));
	}

	/// <summary>
	/// Converts milliseconds to seconds, waits, fades over 0.3 seconds and only then returns the
	/// object to the pool. The tween id is this controller so OnDestroy can kill it.
	/// </summary>
	IEnumerator backSoundToCache(GameObject soundObj, float length) {
		AudioSource sound = soundObj.GetComponent<AudioSource> ();
		float timeLength = length / 1000;
		yield return new WaitForSeconds (timeLength);
		sound.DOFade (0, .3f).SetId(this).OnComplete (() => {
			soundsPool.backToCache (soundObj);
		});
	}

	/// <summary>
	/// Boxes under a finger in the previous frame; rebuilt each frame in Update and cleared on
	/// reset.
	/// </summary>
	private ArrayList touchedBoxs = new ArrayList();

	/// <summary>
	/// A zero length falls back to the level's minimum. The song's first box sits at its lane
	/// anchor; a later row's main box stacks on the previous main box, e.g. at y 12 with height 2.7
	/// the next starts at 14.7, and extra boxes share that y. Only index 0 updates the stacking
	/// reference.
	/// </summary>
	void generateBox(ArrayList listNote, ArrayList listNoteExtra, int numNote, float lengthNote, float speed, float sizeY, int index = 0){
		GameObject obj = getBox (numNote, sizeY);

		BoxBase boxBase = obj.GetComponent<BoxBase> ();
		int minLength = musicController.levelData.minLength;
		lengthNote = (lengthNote == 0) ? minLength : lengthNote;
		Vector3 posBox;

		if (numBoxGen == 0) {
			posBox = _getBoxPos();
		} else {
			if (index == 0) {
				posBox = new Vector3(_getBoxPos(index).x,lastTransformNote.localPosition.y + (lastScaleY), 1);
			} else {
				posBox = new Vector3(_getBoxPos(index).x,lastTransformNote.localPosition.y, 1);
			}
		}
		numBoxGen++;
		boxBase.initBox(numBoxGen, numNote, speed, lengthNote, listNote,listNoteExtra,posBox);
		boxBase.setScaleBox(sizeY,numNote);

		// scale for n box
		if (index == 0) {
			lastTransformNote = obj.transform;
			lastScaleY = sizeY;
		}
	}

	/// <summary>
	/// Picks the pool by box kind and instantiates only when its cache is empty; new boxes are
	/// parented to the container so they scroll, and setInfo gives each its controller and owning
	/// pool.
	/// </summary>
	GameObject getBox(int numNote, float sizeY){
		if (numNote == BOX_SQUARE_BONUS) {
			GameObject newObj = boxSquareBonusPool.getInCache ();
			if (newObj == null) {
				newObj = Instantiate (boxSquareBonusPrefab);
				newObj.transform.SetParent (boxsContainer.transform);
				boxSquareBonusPool.cacheNew (newObj);
				BoxBase boxBase = newObj.GetComponent<BoxBase> ();
				boxBase.setInfo (this,boxSquareBonusPool);
			}
			return newObj;
		} else if (numNote == 1 || sizeY < DEFAULT_BOX_SIZE_OF_NOTE_SINGLE) {
			GameObject newObj = boxSquarePool.getInCache ();
			if (newObj == null) {
				newObj = Instantiate (boxSquarePrefab);
				newObj.transform.SetParent (boxsContainer.transform);
				boxSquarePool.cacheNew (newObj);
				BoxBase boxBase = newObj.GetComponent<BoxBase> ();
				boxBase.setInfo (this,boxSquarePool);
			}
			return newObj;
		} else {
			GameObject newObj = boxSquareLongPool.getInCache ();
			if (newObj == null) {
				newObj = Instantiate (boxSquareLongPrefab);
				newObj.transform.SetParent (boxsContainer.transform);
				boxSquareLongPool.cacheNew (newObj);
				BoxBase boxBase = newObj.GetComponent<BoxBase> ();
				boxBase.setInfo (this,boxSquareLongPool);
			}
			return newObj;
		}
	}

	/// <summary>
	/// Counted against numBoxGen in playMusic to decide whether more notes may be generated.
	/// </summary>
	public void countBoxInScreen(){
		numBoxInScreen++;
	}

	/// <summary>
	/// Each pass raises the round count and, outside bonus time, the total. A new star outside
	/// preview pops its icon, updates effects, adds one to boxSpeed and swaps the background if one
	/// exists for that index. When passes equal generated boxes, preview replays after one second
	/// and play alternates round and bonus.
	/// </summary>
	public void countBoxPass() {
		numBoxPass++;
		if (!isBonusTime) {
			totalNumBoxPass++;
		}
		int star = getGameStarByNotePass (totalNumBoxPass);
		if (star > currentStar && !isPreviewing()) {
			currentStar = star;
			// SHOW ANIMATION
			GameObject numStarObj = updateNumStarUI(getGameStarByNotePass(totalNumBoxPass));
			if (numStarObj != null) {
				// Icon starts at triple size, shrinks to normal over one second, holds two
				// seconds, then the callback may hide it.
				numStarObj.transform.localScale = new Vector3 (3,3,3);
				Sequence mySequence = DOTween.Sequence ();  
				mySequence.Append(numStarObj.transform.DOScale(new Vector3 (1,1,1),1.0f))
					.AppendInterval (2.0f) 
				.AppendCallback (() => {
						if(currentTimeMusic > timeWaitNextBox) {	
							numStarObj.SetActive (false);
						}
					});
			}
			updateEffectByStar (currentStar);
			boxSpeed++;
			if (spriteBackgrounds.Length > star && imageBackground != null) {
				imageBackground.sprite = spriteBackgrounds [star];
			}
		}
		if (numBoxPass == numBoxGen) {
			if (isPreviewing ()) {
				StartCoroutine (StartCoroutineFunction.playFunctionAfterTime (1, () => {
					replay(); 
					GameStatic.ins.mainUI.updateSpeedInfo(boxSpeed);
				}));
			} else {
				if (isBonusTime) {
					startNextRound ();
				} else {
					startBonusTime ();
				}
			}
		}
	}

	/// <summary>
	/// Main boxes take any lane except the previous row's lanes; extras take the opposite half,
	/// lanes 0-1 versus 2-3, also avoiding the main lane. E.g. previous lanes 1 and 3: the main box
	/// gets 0 or 2; if 0, the extra must be 2.
	/// </summary>
	Vector3 _getBoxPos(int index = 0){
		int rd;
		if (index == 0) {
			rd = Random.Range (0, 4);
			while (rd == lastBoxPos1 || rd == lastBoxPos2) {
				rd = Random.Range (0, 4);
			}
			currentBoxPos1 = rd;
		} else {
			rd = (currentBoxPos1 < 2) ? Random.Range (2, 4) : Random.Range (0, 2);
			while (rd == lastBoxPos1 || rd == lastBoxPos2 || rd == currentBoxPos1) {
				rd = (currentBoxPos1 < 2) ? Random.Range (2, 4) : Random.Range (0, 2);
			}
			currentBoxPos2 = rd;
		}
		return defaulBoxPos [rd].localPosition;
	}

	// game info

	public bool isPlaying(){
		return gameState == GAME_STATE.PLAYING;
	}

	public bool isPreviewing(){
		return gameState == GAME_STATE.PREVIEWING;
	}

	public bool isPreparing(){
		return gameState == GAME_STATE.PREPARING;
	}

	/// <summary>
	/// Locates a wrong tap: first single boxes, then long boxes, whose vertical span covers the
	/// touch height; the touch is then matched to a lane within 0.78 of its x. The first match sets
	/// PRE_GAME_OVER, plays the fail sound at full volume and marks that lane at the box's row;
	/// with no row under the touch nothing happens.
	/// </summary>
	public void showPreGameOver(Vector2 mousePos2D){
		// normal note first
		foreach (GameObject obj in boxSquarePool.listInUse) {
			if (obj.transform.position.y <= mousePos2D.y) {
				if (obj.transform.position.y + obj.transform.localScale.y > mousePos2D.y) {
					for (int i = 0; i < defaulBoxPos.Length; i++) {
						Transform targetPos = defaulBoxPos [i];
						if (mousePos2D.x >= targetPos.position.x - 0.78f) {
							if (mousePos2D.x < targetPos.position.x + 0.78f) {
								gameState = GAME_STATE.PRE_GAME_OVER;
								CurrentVol = 1.0f;
								// NOTE_SOUND_FAIL_ID equals START_INDEX_NOTE, so this plays
								// ListNotesAudio[0] for 2000 ms.
								_playSound(NOTE_SOUND_FAIL_ID, 2000);
								CurrentVol = Vol1;
								boxSelectedFail.showBoxSelectedFail (this, new Vector3(boxSelectedFail.transform.localScale.x,obj.transform.localScale.y,obj.transform.localScale.z), new Vector3(targetPos.position.x,obj.transform.position.y,obj.transform.position.z));	
								return;
							}
						}
					}
				}
			}
		} 
		foreach (GameObject obj in boxSquareLongPool.listInUse) {
			BoxBase tempBoxBase = obj.GetComponent<BoxBase>();
			if (obj.transform.position.y <= mousePos2D.y) {
				// Long boxes take their height from backObj's scale rather than their own.
				if (obj.transform.position.y + tempBoxBase.backObj.transform.localScale.y > mousePos2D.y) {
					for (int i = 0; i < defaulBoxPos.Length; i++) {
						Transform targetPos = defaulBoxPos [i];
						if (mousePos2D.x >= targetPos.position.x - 0.78f) {
							if (mousePos2D.x < targetPos.position.x + 0.78f) {
								gameState = GAME_STATE.PRE_GAME_OVER;
								CurrentVol = 1.0f;
								_playSound(NOTE_SOUND_FAIL_ID, 2000);
								CurrentVol = Vol1;
								boxSelectedFail.showBoxSelectedFail (this, new Vector3(boxSelectedFail.transform.localScale.x,tempBoxBase.backObj.transform.localScale.y,obj.transform.localScale.z), new Vector3(targetPos.position.x,obj.transform.position.y,obj.transform.position.z));	
								return;
							}
						}
					}
				}
			}
		} 
	}

	/// <summary>
	/// Stops play on the given box, lifts the container 3 units over 2 seconds to bring it back
	/// into view, and marks it; long boxes use backObj's scale for the marker size.
	/// </summary>
	public void showPreGameOverByNoteOver(GameObject boxObj, bool isLongNote){
		gameState = GAME_STATE.PRE_GAME_OVER;
		iTween.MoveTo(boxsContainer, boxsContainer.transform.position + (3*Vector3.up), 2);
		_playSound(NOTE_SOUND_FAIL_ID, 2000);
		if (isLongNote) {
			BoxBase tempBoxBase = boxObj.GetComponent<BoxBase>();
			boxSelectedFail.showBoxSelectedFail (this, tempBoxBase.backObj.transform.localScale, boxObj.transform.position);
		} else {
			boxSelectedFail.showBoxSelectedFail (this, boxObj.transform.localScale, boxObj.transform.position);
		}
	}

	/// <summary>
	/// The reported star level comes from non-bonus passes; score text objects are returned to
	/// their pool before the result screen opens.
	/// </summary>
	public void gameOver(){
		gameState = GAME_STATE.GAME_OVER;
		updateNumStarUI (0);
		updateEffectByStar(0);
		boxNumPool.deleteAllCurrent ();
		GameStatic.ins.mainUI.showGameOver (musicController.levelData.songName, score, getGameStarByNotePass (totalNumBoxPass), musicController.levelData.songID, boxSpeed);
	}

	public const int NOTE_SOUND_FAIL_ID = 21;
	/// <summary>
	/// Full restart that waits for the start tile, placed just below lane 0's anchor at x -0.79.
	/// </summary>
	public void onReplay(){
		replay ();
		gameState = GAME_STATE.PREPARING;
		isStartGame = false;
		boxSelectedStart.gameObject.SetActive (true);
		boxSelectedStart.GetComponent<Animator> ().SetTrigger ("BoxInit");
		Transform t = defaulBoxPos [0];
		boxSelectedStart.transform.localPosition = new Vector3(-0.79f ,(t.localPosition.y - boxSelectedStart.transform.localScale.y),0);
	}

	/// <summary>
	/// Destroys all pooled boxes and resets speed, score, stars and background. gameState is left
	/// as is, so in preview generation restarts at once; lastBoxPlay null makes the next hit a
	/// fresh timing base, and -1000 lets any tap above count as a miss.
	/// </summary>
	public void replay(){
		resetSpeed ();
		_resetBox (true);
		currentRound = 1;
		currentStar = 0;
		score = 0;
		totalNumBoxPass = 0;
		if (imageBackground != null && spriteBackgrounds.Length > 0) {
			imageBackground.sprite = spriteBackgrounds [0];
		}
		GameStatic.ins.mainUI.updateScore (score, false);
		GameStatic.ins.mainUI.updateBottomInfo(musicController.levelData.songName,musicController.levelData.songID);
		GameStatic.countNumberTimePlayGame ();
		GameStatic.ins.numberRevival = 0;
		lastBoxPlay = null;
		safePositionY = -1000;
	}

	public void resetSpeed(){
		// With offsetSpeed 0 this is 9 - 1 = 8, matching GetTrueSpeed.
		boxSpeed = DEFAULT_BOX_SPEED + musicController.levelData.offsetSpeed - 1;
	}

	public void increaseSpeed(){
		// Stops at 26: 25 becomes 26, then no further increase.
		if (boxSpeed < 26) {
			boxSpeed++;
			GameStatic.ins.mainUI.updateSpeedInfo(boxSpeed);
		}
	}

	public void decreaseSpeed(){
		// At 1 or below the speed drops to 0, which stops scrolling.
		if (boxSpeed > 1) {
			boxSpeed--;
			GameStatic.ins.mainUI.updateSpeedInfo(boxSpeed);
		} else {
			boxSpeed = 0;
			GameStatic.ins.mainUI.updateSpeedInfo(boxSpeed);
		}
	}

	/// <summary>
	/// Ends the boxes whose local y is below the top of the fail marker, then moves the container
	/// and start tile so the player resumes from a tap. The start tile goes 1.59 toward the centre
	/// from the last played box's lane; tapping it calls startGame with state 0, which skips the
	/// lead-in.
	/// </summary>
	public void revival(){
		GameStatic.ins.numberRevival++;
		currentTimeMusic = 0;
		ArrayList boxs = new ArrayList ();
		float lastBoxPass = boxSelectedFail.transform.localPosition.y + boxSelectedFail.transform.localScale.y;
		foreach (GameObject obj in boxSquarePool.listInUse) {
			if (obj.transform.localPosition.y < lastBoxPass) {
				boxs.Add (obj);
			}
		}
		// The in-use list was copied first, so whatever endMoving does to the pool cannot disturb
		// the enumeration.
		foreach (GameObject obj in boxs) {
			if (obj == null) {
				continue;
			}
			BoxBase bBase = obj.GetComponent<BoxBase> ();
			bBase.endMoving ();
		}

		ArrayList boxLongs = new ArrayList ();
		foreach (GameObject obj in boxSquareLongPool.listInUse) {
			if (obj.transform.localPosition.y < lastBoxPass) {
				boxLongs.Add (obj);
			}
		}
		foreach (GameObject obj in boxLongs) {
			if (obj == null) {
				continue;
			}
			BoxBase bBase = obj.GetComponent<BoxBase> ();
			bBase.endMoving ();
		}

		// diff is the distance from the marker top to lane 0's anchor; the container and start
		// tile are offset by it.
		float diff = Mathf.Abs (lastBoxPass - defaulBoxPos [0].localPosition.y);
		isStartGame = false;
		boxSelectedStart.gameObject.SetActive (true);
		boxSelectedStart.GetComponent<Animator> ().SetTrigger ("BoxInit");
		boxsContainer.transform.localPosition = new Vector3(boxsContainer.transform.localPosition.x,- diff - 6.4f,boxsContainer.transform.localPosition.z);
		if (lastBoxPlay == null) {
			boxSelectedStart.transform.localPosition = new Vector3 (boxSelectedStart.transform.localPosition.x, (diff + 1.8f), boxSelectedStart.transform.localPosition.z);	
		} else {
			boxSelectedStart.transform.localPosition = new Vector3 ((lastBoxPlay.transform.localPosition.x > 0) ? lastBoxPlay.transform.localPosition.x - 1.59f :
				lastBoxPlay.transform.localPosition.x + 1.59f, (diff + 1.8f), boxSelectedStart.transform.localPosition.z);	
		}
		lastBoxPlay = null;
		gameState = GAME_STATE.PREPARING;
	}

	/// <summary>
	/// isDestroy removes pooled objects entirely; otherwise they are deactivated for reuse.
	/// Counters, note stream and container position restart so playMusic regenerates from the first
	/// note.
	/// </summary>
	void _resetBox(bool isDestroy=false){
		if (isDestroy) {
			boxSquareBonusPool.destroyAll ();
			boxSquarePool.destroyAll ();
			boxSquareLongPool.destroyAll ();
			boxNumPool.destroyAll ();
		} else {
			boxSquareBonusPool.deleteAllCurrent ();
			boxSquarePool.deleteAllCurrent ();
			boxSquareLongPool.deleteAllCurrent ();
			boxNumPool.deleteAllCurrent ();
		}
		musicController.resetData ();
		currentTimeMusic = 0;
		numBoxGen = 0;
		numBoxPass = 0;
		numBoxInScreen = 0;
		boxsContainer.transform.localPosition = new Vector3 (0, -5, 0);
		touchedBoxs.Clear ();
	}

	/// <summary>
	/// Resets each live box before returning all of them to the pool.
	/// </summary>
	void _resetNote(PoolGameObject pool){
		foreach (GameObject obj in pool.listInUse) {
			BoxBase boxBase = obj.GetComponent<BoxBase> ();
			boxBase.reset ();
		}
		pool.deleteAllCurrent ();
	}

	// main function

	public void initGame(string songID) {
		// Creates the note source first, since replay and later calls read
		// musicController.levelData.
		musicController = new MusicController (songID,this);
		// Restores normal time scale; no effect if it is already 1.
		changeGameSpeed (1);
		replay ();

		// ui
		updateNumStarUI (0);
		updateEffectByStar(0);
		gameState = GAME_STATE.PREPARING;
		boxSelectedStart.gameObject.SetActive (true);
		boxSelectedStart.GetComponent<Animator>().SetTrigger("BoxInit");
		Transform t = defaulBoxPos [0];
		boxSelectedStart.transform.localPosition = new Vector3(-0.79f ,(t.localPosition.y - boxSelectedStart.transform.localScale.y),0);
	}

	public void loadOldGame(){
	}

	/// <summary>
	/// Replaces rather than adds to the score.
	/// </summary>
	public void updateScore(int score){
		this.score = score;
		GameStatic.ins.mainUI.updateScore (score, true);
	}

	/// <summary>
	/// Reuses a pooled score label under the score area, attaches it to the box and stores it on
	/// target.scoreText.
	/// </summary>
	public void playAddScoreText(BoxBase target, int score){
		GameObject newObj = boxNumPool.getInCache ();
		if (newObj == null) {
			newObj = Instantiate (boxNumTxtPrefab,GameStatic.ins.boxScoreArea);
			boxNumPool.cacheNew (newObj);
		}
		HoveringText textHover = newObj.GetComponent<HoveringText> ();
		textHover.setCamera (mainCamera);
		textHover.gameObject.SetActive (true);
		textHover.setTarget (target);
		textHover.guiText.text = "+" + score;
		target.scoreText = textHover;
	}

	/// <summary>
	/// Plays a pooled particle burst at the touch; it returns to the pool after one scaled second.
	/// </summary>
	public void addTouchEffect(Vector3 positon){
		GameObject newObj = touchEffectPool.getInCache ();
		if (newObj == null) {
			newObj = Instantiate (touchEffectPrefab);
			touchEffectPool.cacheNew (newObj);
		}
		newObj.transform.localPosition = positon;
		newObj.GetComponent<ParticleSystem> ().Play ();
		StartCoroutine (backToPoolEffect (newObj));
	}


	IEnumerator backToPoolEffect(GameObject g){
		yield return waitTouchEffect;
		touchEffectPool.backToCache (g);
	}

	/// <summary>
	/// Every path sets PLAYING first. The countdown path relies on currentTimeMusic having been
	/// reset, so scrolling starts once timeWaitBeforStart elapses; state 0 sets it to that value so
	/// scrolling starts at once, and preview sets 2 to shorten the wait.
	/// </summary>
	public void startGame(int state = 0){
		gameState = GAME_STATE.PLAYING;
		isStartGame = true;
		GameStatic.ins.mainUI.bottomInfo.SetActive (false);
		if (state == PREVIEW_MODE) {
			gameState = GAME_STATE.PREVIEWING;
			buttonQuit.SetActive (true);
			currentTimeMusic = 2;
			GameStatic.ins.mainUI.updateSpeedInfo(boxSpeed);
		} else if (state > 0) {
			buttonQuit.SetActive (false);
			StartCoroutine (_playPreGame (state));
		} else {
			buttonQuit.SetActive (false);
			currentTimeMusic = timeWaitBeforStart;
		}
	}

	public bool isTriggerExitBottom1(BoxBase boxBase){
		// True once the box lies at least its own height below the bottom marker, i.e. fully past
		// it.
		return bottom1Transform.localPosition.y - boxBase.transform.position.y >= boxBase.sizeY;
	}

	public bool isTriggerEnterBottom1(BoxBase boxBase){
		// True once the box bottom reaches the marker's height; the marker's local y is compared
		// with the box's world y.
		return bottom1Transform.localPosition.y >= boxBase.transform.position.y;
	}

	public bool isTriggerEnterTop(BoxBase boxBase){
		return topTransform.localPosition.y >= boxBase.transform.position.y;
	}

	/// <summary>
	/// Waits a frame, then counts down from timeWaitBeforStart-1, shows "Start" at zero, and hides
	/// everything one second after completion; only states 1 and 2 show a label.
	/// </summary>
	IEnumerator _playPreGame(int state){
		yield return new WaitForEndOfFrame ();
		startTimeCountDown.gameObject.SetActive (true);
		startTimeCountDown.StartRun((timeWaitBeforStart-1),(done) => {
			StartCoroutine(startDisableTimeCountDown(1));
		},(sec) => {
			if (sec == 0) {
				startTimeCountDown.setUpdateTextFlag(false);
				startTimeCountDown.setText("Start");
			}
		});
		if (state == NEXT_ROUND_STATE) {
			numRoundText.gameObject.SetActive (true);
			// Rounds past maxRound are labelled Endless.
			numRoundText.text = (currentRound > maxRound) ? "Endless" : "Round " + currentRound;
		} else if (state == NEXT_BONUS_TIME) {
			numRoundText.gameObject.SetActive (true);
			numRoundText.text = "Bonus Time";
		}
	}

	/// <summary>
	/// Shows only the icon for 1 to 3 stars and returns it for animation; other values hide all
	/// three and return null.
	/// </summary>
	GameObject updateNumStarUI(int star){
		if (star == 1) {
			numStar1.SetActive (true);
			numStar2.SetActive (false);
			numStar3.SetActive (false);
			return numStar1;
		} else if (star == 2) {
			numStar1.SetActive (false);
			numStar2.SetActive (true);
			numStar3.SetActive (false);
			return numStar2;
		}  else if (star == 3) {
			numStar1.SetActive (false);
			numStar2.SetActive (false);
			numStar3.SetActive (true);
			return numStar3;
		} else {
			numStar1.SetActive (false);
			numStar2.SetActive (false);
			numStar3.SetActive (false);
		}
		return null;
	}

	/// <summary>
	/// Snow always shows; bubbles are added at one star and star particles at two or more.
	/// </summary>
	void updateEffectByStar(int star){
		if (star >= 2) {
			effectStar.SetActive (true);
			effectBubble.SetActive (true);
			effectSnow.SetActive (true);
		} else if (star == 1) {
			effectStar.SetActive (false);
			effectBubble.SetActive (true);
			effectSnow.SetActive (true);
		} else {
			effectStar.SetActive (false);
			effectBubble.SetActive (false);
			effectSnow.SetActive (true);
		}
	}

	/// <summary>
	/// Ends the countdown; setting PLAYING here also ends the PREPARING state left by an app
	/// resume.
	/// </summary>
	IEnumerator startDisableTimeCountDown(float seconds){
		yield return new WaitForSeconds(seconds);
		startTimeCountDown.gameObject.SetActive (false);
		numRoundText.gameObject.SetActive (false);
		numStar1.SetActive (false);
		numStar2.SetActive (false);
		numStar3.SetActive (false);
		gameState = GAME_STATE.PLAYING;
	}

	void OnDestroy(){
		// Kills tweens tagged with this controller, including sound fades, so their pool callbacks
		// cannot run after destruction.
		DOTween.Kill (this);
	}

	private int getGameStar(int score){
		// Star 3 is reached at its threshold, while stars 2 and 1 need a score strictly above
		// theirs.
		if (score >= musicController.levelData.scoreStar3) {
			return 3;
		}
		if (score > musicController.levelData.scoreStar2) {
			return 2;
		}
		if (score > musicController.levelData.scoreStar1) {
			return 1;
		}

		return 0;
	}

	private int getGameStarByNotePass(int numNote){
		// Every threshold is inclusive: with numberNoteStar1 at 50, exactly 50 passes earn one
		// star.
		if (numNote >= musicController.levelData.numberNoteStar3) {
			return 3;
		}
		if (numNote >= musicController.levelData.numberNoteStar2) {
			return 2;
		}
		if (numNote >= musicController.levelData.numberNoteStar1) {
			return 1;
		}

		return 0;
	}
}
