// Stand-in for the game's executable, L2Tallelio.exe: it is no game. It appends one line (time,
// arguments, working folder) to played.txt beside itself, so a run can see that PLAY started it,
// and ends.
using System;
using System.IO;
using System.Reflection;

static class Game
{
    static void Main(string[] args)
    {
        string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.AppendAllText(Path.Combine(here, "played.txt"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + string.Join(" ", args) + "] " + Environment.CurrentDirectory + "\n");
    }
}
