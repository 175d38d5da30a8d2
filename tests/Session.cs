using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

// A player at the screen: typed lines into play/'s scene, and what the game printed.
public class Session {
	public Player player = new Player ();
	public StringWriter output = new StringWriter ();
	public GameController game => player.game;

	public Session(string song = "1"){
		Console.SetOut (output);
		run ("song " + song);
	}

	public void run(string line){
		player.run (line);
	}

	public string screen(Vector3 world){
		Vector3 p = game.mainCamera.WorldToScreenPoint (world);
		return p.x + " " + p.y;
	}

	// The middle of a tile, where a finger would tap it.
	public void tap(BoxBase box){
		run ("tap " + screen (box.transform.position + Vector3.up * box.sizeY / 2));
	}

	public BoxBase[] tiles => UnityEngine.Object.FindObjectsOfType<BoxBase> ().Where (b => b.boxID > 0).OrderBy (b => b.boxID).ToArray ();

	public BoxBase lowestOnScreen => tiles.Where (b => !b.isTouched && b.transform.position.y + b.sizeY / 2 < 5 && b.transform.position.y > game.bottom1Transform.position.y).FirstOrDefault ();

	// Taps the start tile, then every tile as it comes, until the condition holds; or only waits for it.
	public void playUntil(Func<bool> done, bool tapTiles = true){
		if (tapTiles && game.isPreparing ()) {
			tap (game.boxSelectedStart);
		}
		for (int i = 0; i < 20000 && !done (); i++) {
			BoxBase box = lowestOnScreen;
			if (tapTiles && box != null && game.isPlaying ()) {
				tap (box);
			} else {
				run ("wait 0.017");
			}
		}
		Assert.True (done ());
	}

	public string said => output.ToString ();
	public string label(string name) => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text> ().FirstOrDefault (t => t.name == name)?.text;
}
