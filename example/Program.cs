// The host's part: the loader finds and creates the plug-in and Unity calls its Awake; a new
// game starts, a save given as tech ids on the command line is loaded; at quit Unity calls
// OnDestroy.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;

var pluginType = Assembly.Load("ExtendedTechQueue").GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
var plugin = Activator.CreateInstance(pluginType);
void Call(string name) => pluginType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
Call("Awake");

var game = new GameHistoryData();
game.SetForNewGame();
Console.WriteLine("New game: queue length {0}, MaxTechQueueCount {1}", game.techQueue.Length, game.MaxTechQueueCount());

if (args.Length > 0)
{
    var save = new MemoryStream();
    var writer = new BinaryWriter(save);
    writer.Write(args.Length);
    foreach (string id in args) writer.Write(int.Parse(id));
    save.Position = 0;
    var loaded = new GameHistoryData();
    loaded.Import(new BinaryReader(save));
    int last = Array.FindLastIndex(loaded.techQueue, id => id != 0);
    Console.WriteLine("Loaded save: queue length {0}, MaxTechQueueCount {1}, queue: {2}",
        loaded.techQueue.Length, loaded.MaxTechQueueCount(), string.Join(" ", loaded.techQueue.Take(last + 1)));
}

Call("OnDestroy");
game = new GameHistoryData();
game.SetForNewGame();
Console.WriteLine("Unloaded, new game: queue length {0}", game.techQueue.Length);
