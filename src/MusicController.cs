/*
 * Loads a song's chart as JSON from Resources at Songs/<id> and hands out one row of tiles at a
 * time, keeping a cursor into the chart and a count of bonus tiles. resetData rewinds both. Each
 * tile becomes a Hashtable keyed notes, extra_notes, num, length, speed and size_y.
 */
using UnityEngine;
using System.Collections;

public class MusicController {
	public LevelData levelData;
	private GameController gameController;
	private int nextTile = 0;
	private int numBonus = 0;

	public MusicController(string songID, GameController gameController){
		this.gameController = gameController;
		// A missing asset makes Resources.Load return null, so reading text throws.
		levelData = JsonUtility.FromJson<LevelData> (Resources.Load<TextAsset> ("Songs/" + songID).text);
	}

	/// <summary>
	/// The next row: one tile, or two where the chart pairs them. In bonus time, NUMBER_NOTE_BONUS single bonus
	/// tiles. Null once the chart or the bonus tiles are used up.
	/// </summary>
	public ArrayList getNextNotes(bool isBonusTime){
		ArrayList row = new ArrayList ();
		if (isBonusTime) {
			if (numBonus >= GameController.NUMBER_NOTE_BONUS) {
				return null;
			}
			numBonus++;
			// num is BOX_SQUARE_BONUS, which is how BoxBase tells the tile is a bonus.
			ArrayList bonusNotes = new ArrayList { new MusicNoteData { id = -GameController.BOX_SQUARE_BONUS } };
			row.Add (noteObject (bonusNotes, new ArrayList (), GameController.BOX_SQUARE_BONUS, 0, GameController.DEFAULT_BOX_SIZE));
			return row;
		}
		// The first tile is always taken, and later ones only while marked pair. A row is one tile
		// plus every pair tile right after it.
		while (nextTile < levelData.tiles.Length && (row.Count == 0 || levelData.tiles [nextTile].pair)) {
			LevelData.Tile tile = levelData.tiles [nextTile++];
			// Height grows with length over minLength but never drops below the default. With
			// minLength 300, a 600 ms tile is twice DEFAULT_BOX_SIZE, and length 0 gives the
			// default.
			float sizeY = GameController.DEFAULT_BOX_SIZE * Mathf.Max (tile.length, levelData.minLength) / levelData.minLength;
			row.Add (noteObject (new ArrayList (tile.notes), new ArrayList (tile.extra_notes), tile.notes.Length, tile.length, sizeY));
		}
		return (row.Count > 0) ? row : null;
	}

	/// <summary>
	/// speed is read from gameController.boxSpeed when the row is made.
	/// </summary>
	Hashtable noteObject(ArrayList notes, ArrayList extraNotes, int num, int length, float sizeY){
		return new Hashtable { { "notes", notes }, { "extra_notes", extraNotes }, { "num", num },
			{ "length", length }, { "speed", gameController.boxSpeed }, { "size_y", sizeY } };
	}

	public void resetData(){
		nextTile = 0;
		numBonus = 0;
	}
}
