[System.Serializable]
public class LevelData {
	public string songID;
	public string songName;
	// Tiles in a round.
	public int numNote;
	public float offsetSpeed;
	// Milliseconds of the shortest tile, which is DEFAULT_BOX_SIZE high.
	public int minLength;
	public int scoreStar1;
	public int scoreStar2;
	public int scoreStar3;
	public int numberNoteStar1;
	public int numberNoteStar2;
	public int numberNoteStar3;
	// The chart, tile by tile from the bottom.
	public Tile[] tiles;

	[System.Serializable]
	public class Tile {
		// Several notes sound together on a tile shorter than 4, one after another on a longer one.
		public MusicNoteData[] notes;
		public MusicNoteData[] extra_notes = new MusicNoteData[0];
		// Milliseconds; 0 is minLength.
		public int length;
		// Stands in the same row as the tile before it.
		public bool pair;
	}
}
