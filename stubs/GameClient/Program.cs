// Stand-in for the game client that LanviRel installs and starts. It is not the game: it
// appends one line saying that it started to started.txt in its working folder and exits.
using System;
using System.IO;

static class Program
{
    static int Main()
    {
        File.AppendAllText("started.txt", "started " + DateTime.UtcNow.ToString("o") + Environment.NewLine);
        return 0;
    }
}
