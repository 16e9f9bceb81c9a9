// Reads one command a line from standard input and plays it; see README.md.
using System;
using UnityEngine;

var game = new Game();
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2);
    var arg = words.Length > 1 ? words[1] : "";
    float value;
    try
    {
        switch (words[0])
        {
            case "": break;
            case "level": game.Level(); break;
            case "menu" when game.Menu(arg): break;
            case "key" when Enum.TryParse(arg, out KeyCode key) && Enum.IsDefined(key): PlayerLoop.Press(key); break;
            case "wait" when Game.TryParse(arg, out value): game.Wait(value); break;
            case "switch": game.Switch(); break;
            case "record": game.Record(); break;
            case "save": Console.WriteLine(game.Save()); break;
            case "play" when Game.TryParse(arg, out value): Console.WriteLine($"playback avatar {game.Play(value)}"); break;
            case "show": Console.WriteLine(game.Show()); break;
            default: Console.WriteLine("usage: level | menu <element> [value] | key F12 | wait <seconds> | switch | record | save | play <scene time> | show"); break;
        }
    }
    // A command out of order, such as save before record, is reported and the host goes on.
    catch (Exception e) { Console.WriteLine($"{words[0]} failed: {e.Message}"); }
}
