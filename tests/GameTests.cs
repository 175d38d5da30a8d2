/*
 * Drives the game through a Session, which types text commands such as "tap x y", "wait s", "key
 * p" and "replay" into the scene and captures every line the game prints, then checks game state,
 * named text labels, tile layout and the captured sound lines. Each test starts from a fresh
 * Session on the default song, so nothing carries over between tests. Most layout checks go
 * through the lane helper, which turns a tile's local x into a lane index. Assertions read
 * GameController fields directly, so each check depends on the commands run earlier in the same
 * test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class GameTests {
	/// <summary>
	/// Expected text of the "bottom info" label, and the prefix of the game-over label, for the
	/// song a Session loads by default.
	/// </summary>
	const string SONG = "Twinkle Twinkle Little Star";

	/// <summary>
	/// Returns the index of the default box position whose local x lies within 0.1 of the tile's
	/// local x, or -1 from Array.FindIndex when none matches; local coordinates keep the result
	/// unaffected by the container scrolling.
	/// </summary>
	static int lane(Session s, BoxBase box){
		return Array.FindIndex (s.game.defaulBoxPos, p => Math.Abs (p.localPosition.x - box.transform.localPosition.x) < 0.1f);
	}

	[Fact]
	public void songLoadsWithStartTile(){
		Session s = new Session ();
		Assert.Equal (GameController.GAME_STATE.PREPARING, s.game.gameState);
		Assert.Equal (1, lane (s, s.game.boxSelectedStart));
		Assert.Equal (s.game.boxsContainer.transform.position.y, s.game.boxSelectedStart.transform.position.y);
		Assert.Equal ("0", s.label ("score"));
		Assert.Equal (SONG, s.label ("bottom info"));
	}

	[Fact]
	public void onlyTheStartTileStartsTheGame(){
		Session s = new Session ();
		// A tap at a fixed screen point, expected not to start the game.
		s.run ("tap 630 150");
		Assert.Equal (GameController.GAME_STATE.PREPARING, s.game.gameState);
		s.tap (s.game.boxSelectedStart);
		// The container height is taken right after the start tap, so the later comparison shows
		// the board scrolling down once PLAYING begins.
		float y = s.game.boxsContainer.transform.position.y;
		s.run ("wait 0.1");
		Assert.Equal (GameController.GAME_STATE.PLAYING, s.game.gameState);
		Assert.True (s.game.boxsContainer.transform.position.y < y);
	}

	[Fact]
	public void tilesFollowTheChartAndTheLaneRules(){
		Session s = new Session ();
		LevelData level = s.game.musicController.levelData;
		Dictionary<int, BoxBase> seen = new Dictionary<int, BoxBase> ();
		// Keyed by boxID and filled at first sighting: x holds the lane, y the local height and z
		// the tile's sizeY, so one Vector3 records each tile's layout.
		Dictionary<int, Vector3> place = new Dictionary<int, Vector3> ();
		s.playUntil (() => {
			foreach (BoxBase box in s.tiles.Where (b => !seen.ContainsKey (b.boxID))) {
				seen [box.boxID] = box;
				place [box.boxID] = new Vector3 (lane (s, box), box.transform.localPosition.y, box.sizeY);
				// A tile has a backObj exactly when its GameObject is in use in the long-tile
				// pool.
				Assert.Equal (box.backObj != null, s.game.boxSquareLongPool.listInUse.Contains (box.gameObject));
			}
			// Above topTransform there may be at most five distinct row heights at any moment.
			Assert.True (s.tiles.Where (b => b.transform.position.y > s.game.topTransform.position.y).Select (b => b.transform.localPosition.y).Distinct ().Count () <= 5);
			return s.label ("round") == "Bonus Time";
		});
		Assert.Equal (level.numNote, place.Count);
		for (int id = 1; id <= place.Count; id++) {
			LevelData.Tile tile = level.tiles [id - 1];
			// Expected size is DEFAULT_BOX_SIZE times length over minLength, with length floored
			// at minLength: a tile twice minLength long is twice DEFAULT_BOX_SIZE, and a shorter
			// one stays at DEFAULT_BOX_SIZE.
			Assert.Equal (GameController.DEFAULT_BOX_SIZE * Math.Max (tile.length, level.minLength) / level.minLength, place [id].z, 3);
			// A tile is long only when it has more than one note and its size reaches
			// DEFAULT_BOX_SIZE_OF_NOTE_SINGLE.
			Assert.Equal (tile.notes.Length > 1 && place [id].z >= GameController.DEFAULT_BOX_SIZE_OF_NOTE_SINGLE, seen [id].backObj != null);
			// A chart pair is the tile that shares its row height with the previous id; the first
			// tile can never be one.
			Assert.Equal (tile.pair, id > 1 && place [id].y == place [id - 1].y);
		}
		// Groups tiles into rows by local height, lowest first, each row as an array of lanes.
		List<int[]> rows = place.Values.GroupBy (p => p.y).OrderBy (g => g.Key).Select (g => g.Select (p => (int)p.x).ToArray ()).ToList ();
		// The first row keeps clear of lane 1, where the start tile sits.
		Assert.DoesNotContain (1, rows [0]);
		for (int r = 0; r < rows.Count; r++) {
			Assert.InRange (rows [r].Length, 1, 2);
			// A two-tile row must split across the halves: lanes {0,3} pass because 0 < 2 differs
			// from 3 < 2, while {0,1} fail.
			Assert.True (rows [r].Length == 1 || rows [r] [0] < 2 != rows [r] [1] < 2);
			// Consecutive rows never share a lane.
			Assert.True (r == 0 || !rows [r].Intersect (rows [r - 1]).Any ());
		}
	}

	[Fact]
	public void tappingATileScoresOnceAndSoundsItsNotes(){
		Session s = new Session ();
		s.tap (s.game.boxSelectedStart);
		BoxBase first = s.tiles [0];
		s.tap (first);
		s.tap (s.tiles [1]);
		s.run ("wait 0.1");
		Assert.Equal ("2", s.label ("score"));
		// After 0.1 s only the first tile's two notes have printed; the second tile's sound is
		// still held back.
		Assert.Equal ("play 60 pitch 1 volume 0.85\nplay 48 pitch 1 volume 0.45\n", s.said);
		Assert.Contains (s.game.touchEffectPool.listInUse, e => e.GetComponent<ParticleSystem> ().isPlaying);
		// The second tile, tapped at once, sounds a row's time later.
		s.run ("wait 0.3");
		Assert.EndsWith ("play 60 pitch 1 volume 0.85\n", s.said);
		// Below the top of the tapped tile, neither the tile again nor an empty lane counts.
		s.tap (first);
		s.run ("tap " + s.screen (new Vector3 (-first.transform.position.x, first.transform.position.y + 0.5f)));
		// Neither tap scores, and neither counts as a miss since the state stays PLAYING.
		Assert.Equal ("2", s.label ("score"));
		Assert.Equal (GameController.GAME_STATE.PLAYING, s.game.gameState);
	}

	[Fact]
	public void holdingALongTileSoundsItsNotesAlongIt(){
		Session s = new Session ();
		// Plays on until the lowest untouched tile on screen is a long one.
		s.playUntil (() => s.lowestOnScreen?.backObj != null);
		BoxBase box = s.lowestOnScreen;
		int score = s.game.score;
		int sounds = s.said.Length;
		// "down" presses without lifting, 0.1 above the tile's position and so below the middle
		// where Session.tap aims.
		s.run ("down " + s.screen (box.transform.position + Vector3.up * 0.1f));
		s.run ("wait 0.1");
		// The press alone scores one point at once.
		Assert.Equal (score + 1, s.game.score);
		Assert.True (box.canTouchLong);
		// Keeps holding, without further taps, until canTouchLong clears at the end of the tile.
		s.playUntil (() => !box.canTouchLong, false);
		s.run ("up");
		// Counts the "play 62" lines printed since the press: the long tile's notes sound while it
		// is held.
		Assert.Equal (2, s.said.Substring (sounds).Split ('\n').Count (l => l.StartsWith ("play 62")));
		// Lifting after a full hold adds the second point, shown as "+1".
		Assert.Equal (score + 2, s.game.score);
		Assert.Equal ("+1", s.label ("score text"));

		// Lifted at once, the hold adds nothing.
		s.run ("replay");
		s.playUntil (() => s.lowestOnScreen?.backObj != null);
		box = s.lowestOnScreen;
		score = s.game.score;
		// A tap presses and lifts at once, so only the press point counts, shown as "+0".
		s.run ("tap " + s.screen (box.transform.position + Vector3.up * 0.1f));
		Assert.Equal (score + 1, s.game.score);
		Assert.Equal ("+0", s.label ("score text"));

		// The tile above, tapped early after a silence, sounds at once and not at the chart's spacing.
		s.run ("wait 0.35");
		sounds = s.said.Length;
		BoxBase next = s.tiles.First (b => b.boxID > box.boxID);
		s.run ("tap " + s.screen (next.transform.position + Vector3.up * 0.1f));
		s.run ("wait 0.1");
		Assert.StartsWith ("play", s.said.Substring (sounds));
	}

	[Fact]
	public void aTapBesideTheRowEndsTheGame(){
		Session s = new Session ();
		s.tap (s.game.boxSelectedStart);
		BoxBase first = s.tiles [0];
		// A lane two away, wrapping at four: lane 1 gives 3 and lane 3 gives 1.
		int wrong = (lane (s, first) + 2) % 4;
		s.run ("tap " + s.screen (new Vector3 (s.game.defaulBoxPos [wrong].position.x, first.transform.position.y + 1)));
		// Note 21 at full volume is the sound printed when the game is lost.
		Assert.Contains ("play 21 pitch 1 volume 1", s.said);
		Assert.Equal (GameController.GAME_STATE.PRE_GAME_OVER, s.game.gameState);
		Assert.Equal (wrong, lane (s, s.game.boxSelectedFail));
		Assert.True (s.game.boxSelectedFail.gameObject.activeSelf);
		s.run ("wait 2.1");
		Assert.Equal (GameController.GAME_STATE.GAME_OVER, s.game.gameState);
		// Score, stars and speed are joined to the song name by two spaces; speed 8 is the
		// starting speed.
		Assert.Equal (SONG + "  Score 0  Stars 0  Speed 8", s.label ("game over"));
	}

	[Fact]
	public void aMissedTileSlidesTheBoardBackAndEndsTheGame(){
		Session s = new Session ();
		s.tap (s.game.boxSelectedStart);
		// Waits without tapping, so the first tile passes unplayed.
		s.playUntil (() => s.game.gameState == GameController.GAME_STATE.PRE_GAME_OVER, false);
		float y = s.game.boxsContainer.transform.position.y;
		Assert.Contains ("play 21", s.said);
		s.run ("wait 1");
		// One second in, the game is still in PRE_GAME_OVER; only after 2.1 s in all has the
		// container risen 3 units and the game ended.
		Assert.Equal (GameController.GAME_STATE.PRE_GAME_OVER, s.game.gameState);
		s.run ("wait 1.1");
		Assert.Equal (y + 3, s.game.boxsContainer.transform.position.y, 3);
		Assert.Equal (GameController.GAME_STATE.GAME_OVER, s.game.gameState);
		Assert.Equal (SONG + "  Score 0  Stars 0  Speed 8", s.label ("game over"));
	}

	[Fact]
	public void starsPopSpeedUpAndChangeTheScene(){
		Session s = new Session ();
		s.playUntil (() => s.game.currentStar == 1);
		Assert.True (s.game.numStar1.activeSelf);
		// A local scale above 1 shows the star still popping.
		Assert.True (s.game.numStar1.transform.localScale.x > 1);
		// Each star adds 1 to the starting speed of 8.
		Assert.Equal (9, s.game.boxSpeed);
		Assert.True (s.game.effectBubble.activeSelf);
		Assert.False (s.game.effectStar.activeSelf);
		Assert.Equal ("background 1", s.game.imageBackground.sprite.name);
		s.playUntil (() => s.game.currentStar == 2);
		Assert.Equal (10, s.game.boxSpeed);
		Assert.True (s.game.effectStar.activeSelf);
		Assert.Equal ("background 2", s.game.imageBackground.sprite.name);
	}

	[Fact]
	public void roundsAlternateWithBonusTime(){
		Session s = new Session ();
		s.playUntil (() => s.label ("round") == "Bonus Time");
		Assert.True (s.player.mainUI.playerCoinUI.activeSelf);
		// Each countdown step lasts about a second; 1.05 s lands safely inside the next step.
		foreach (string count in new[] { "3", "2", "1", "Start" }) {
			Assert.Equal (count, s.label ("countdown"));
			s.run ("wait 1.05");
		}
		Assert.Null (s.label ("countdown"));
		int score = s.game.score;
		s.playUntil (() => s.lowestOnScreen != null, false);
		int sounds = s.said.Length;
		s.tap (s.lowestOnScreen);
		s.run ("wait 0.2");
		// A bonus tile is worth 5 and prints no sound.
		Assert.Equal (score + 5, s.game.score);
		Assert.Equal ("+5", s.label ("score text"));
		Assert.Equal (sounds, s.said.Length);
		// Untapped bonus tiles never fail.
		float speed = s.game.boxSpeed;
		// Waits without tapping; reaching the next round shows missed bonus tiles do not end the
		// game.
		s.playUntil (() => s.label ("round") == "Round 2", false);
		// Each new round adds 1 to the speed, so Endless is 3 above the bonus round.
		Assert.Equal (speed + 1, s.game.boxSpeed);
		Assert.False (s.player.mainUI.playerCoinUI.activeSelf);
		s.playUntil (() => s.label ("round") == "Round 3");
		s.playUntil (() => s.label ("round") == "Endless");
		Assert.Equal (speed + 3, s.game.boxSpeed);
	}

	[Fact]
	public void previewPlaysTheSongByItselfAndStartsOver(){
		Session s = new Session ();
		s.run ("preview");
		Assert.True (s.game.buttonQuit.activeSelf);
		s.run ("wait 3");
		Assert.Contains ("play 60 pitch 1 volume 0.85\nplay 48 pitch 1 volume 0.45", s.said);
		// A tap during preview changes nothing; the score is still 0 afterwards.
		s.tap (s.tiles [2]);
		s.playUntil (() => s.game.boxsContainer.transform.position.y == -5, false);
		Assert.Equal (GameController.GAME_STATE.PREVIEWING, s.game.gameState);
		Assert.Equal (0, s.game.score);
		Assert.Equal ("Speed 8", s.label ("speed"));
		// The count of "play" in the output equals the chart's notes plus extra notes summed over
		// all tiles.
		Assert.Equal (s.game.musicController.levelData.tiles.Sum (t => t.notes.Length + t.extra_notes.Length), s.said.Split ("play").Length - 1);
	}

	[Fact]
	public void pauseAndResume(){
		Session s = new Session ();
		s.tap (s.game.boxSelectedStart);
		s.run ("key p");
		Assert.Equal (GameController.GAME_STATE.PAUSE, s.game.gameState);
		float y = s.game.boxsContainer.transform.position.y;
		s.run ("wait 0.5");
		// While paused the container does not move.
		Assert.Equal (y, s.game.boxsContainer.transform.position.y);
		s.run ("key p");
		Assert.Equal (GameController.GAME_STATE.PLAYING, s.game.gameState);
		s.run ("suspend");
		Assert.Equal (GameController.GAME_STATE.PAUSE, s.game.gameState);
		s.run ("resume");
		// Resuming after a suspend goes back through a countdown from 3 before play continues.
		Assert.Equal (GameController.GAME_STATE.PREPARING, s.game.gameState);
		Assert.Equal ("3", s.label ("countdown"));
		s.run ("wait 4.1");
		Assert.Equal (GameController.GAME_STATE.PLAYING, s.game.gameState);
	}

	[Fact]
	public void reviveGoesOnFromANewStartTile(){
		Session s = new Session ();
		s.playUntil (() => s.game.score >= 5);
		// Local x of the highest tile the player touched before losing.
		float lastX = s.tiles.Where (b => b.isTouched).OrderBy (b => b.transform.position.y).Last ().transform.localPosition.x;
		s.playUntil (() => s.game.gameState == GameController.GAME_STATE.GAME_OVER, false);
		s.run ("revive");
		Assert.Null (s.label ("game over"));
		Assert.Equal (GameController.GAME_STATE.PREPARING, s.game.gameState);
		// The new start tile is placed 1.59 local units to one side of that last touched tile.
		Assert.Equal (1.59f, Math.Abs (s.game.boxSelectedStart.transform.localPosition.x - lastX), 3);
		s.playUntil (() => s.label ("round") == "Bonus Time");
	}

	[Fact]
	public void replayStartsTheSongOver(){
		Session s = new Session ();
		s.playUntil (() => s.game.currentStar == 1);
		s.playUntil (() => s.game.gameState == GameController.GAME_STATE.GAME_OVER, false);
		s.run ("replay");
		Assert.Null (s.label ("game over"));
		Assert.Equal ("0", s.label ("score"));
		Assert.Equal (0, s.game.currentStar);
		Assert.Equal (8, s.game.boxSpeed);
		Assert.Equal (1, lane (s, s.game.boxSelectedStart));
		s.playUntil (() => s.label ("round") == "Bonus Time");
		// After bonus time the round label reads Round 2, so replay also restarts the round count.
		s.playUntil (() => s.label ("round") != "Bonus Time" && s.label ("round") != null);
		Assert.Equal ("Round 2", s.label ("round"));
	}

	[Fact]
	public void speedControlsStayInBounds(){
		Session s = new Session ();
		for (int i = 0; i < 20; i++) {
			s.run ("faster");
		}
		// Twenty raises stop at 26 and thirty lowers stop at 0, so the speed label stays in 0..26.
		Assert.Equal ("Speed 26", s.label ("speed"));
		for (int i = 0; i < 30; i++) {
			s.run ("slower");
		}
		Assert.Equal ("Speed 0", s.label ("speed"));
		s.run ("timescale 2");
		Assert.Equal (2, Time.timeScale);
		// A direct sound command prints a play line for note 64 at volume 0.95.
		s.run ("sound 64 500");
		Assert.Contains ("play 64 pitch 1 volume 0.95", s.said);
	}

	[Fact]
	public void chartAndBonusTilesRunOutUntilReset(){
		Session s = new Session ();
		// A MusicController of its own on song "1", apart from the session's.
		MusicController music = new MusicController ("1", s.game);
		int tiles = 0;
		// Each call with false returns one row as an ArrayList until null; the row sizes add up to
		// the chart's tile count.
		for (ArrayList row; (row = music.getNextNotes (false)) != null; tiles += row.Count) {}
		Assert.Equal (music.levelData.tiles.Length, tiles);
		for (int i = 0; i < GameController.NUMBER_NOTE_BONUS; i++) {
			// Bonus rows come NUMBER_NOTE_BONUS times, each first entry marked BOX_SQUARE_BONUS,
			// then null.
			Hashtable bonus = (Hashtable)music.getNextNotes (true) [0];
			Assert.Equal (GameController.BOX_SQUARE_BONUS, bonus ["num"]);
		}
		Assert.Null (music.getNextNotes (true));
		// resetData rewinds both supplies: the chart restarts at note 60 and bonus rows are
		// available again.
		music.resetData ();
		Assert.Equal (60, ((MusicNoteData)((ArrayList)((Hashtable)music.getNextNotes (false) [0]) ["notes"]) [0]).id);
		Assert.NotNull (music.getNextNotes (true));
	}

	[Fact]
	public void aPoolHandsBackWhatItTook(){
		// An empty pool hands out null; deleteAllCurrent deactivates and releases what is in use;
		// getInCache reactivates and returns that same object once, and destroyAll leaves nothing
		// behind.
		PoolGameObject pool = new PoolGameObject ();
		GameObject obj = new GameObject ();
		Assert.Null (pool.getInCache ());
		pool.cacheNew (obj);
		pool.deleteAllCurrent ();
		Assert.False (obj.activeSelf);
		Assert.Empty (pool.listInUse);
		Assert.Same (obj, pool.getInCache ());
		Assert.True (obj.activeSelf);
		Assert.Null (pool.getInCache ());
		pool.destroyAll ();
		Assert.Empty (pool.listInUse);
		Assert.Null (pool.getInCache ());
	}
}
