// Stand-in for the game's own GameHistoryData (the game is a host and is not rebuilt here):
// only the members that the patches touch, with the vanilla queue of 8 slots.
using System.IO;

public class GameHistoryData
{
    public int[] techQueue;

    public int MaxTechQueueCount()
    {
        return 8;
    }

    public void SetForNewGame()
    {
        techQueue = new int[8];
    }

    // Reads the saved queue as a count and that many tech ids; ids past the 8 slots are dropped.
    public void Import(BinaryReader r)
    {
        int count = r.ReadInt32();
        techQueue = new int[8];
        for (int i = 0; i < count; i++)
        {
            int id = r.ReadInt32();
            if (i < techQueue.Length)
            {
                techQueue[i] = id;
            }
        }
    }
}
