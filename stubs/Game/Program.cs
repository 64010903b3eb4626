// The game's stand-in program: reads one command a line until quit or the end of the input.
using System;
using Game;

var world = new World();
string line;
while (!world.quit && (line = Console.ReadLine()) != null) world.Command(line);
if (!world.quit) world.Command("quit");
