/*
 * Builds the scene, then runs each input line as a command until input ends.
 */
using System;

Player player = new Player ();
string line;
while ((line = Console.ReadLine ()) != null) {
	player.run (line);
}
