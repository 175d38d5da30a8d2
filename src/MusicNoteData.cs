[System.Serializable]
public class MusicNoteData {
	// MIDI note, 21 to 108; a bonus tile carries -GameController.BOX_SQUARE_BONUS.
	public int id;
	// Milliseconds.
	public int noteLength;
}
