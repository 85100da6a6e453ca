// Stand-in for the game (Longer.exe), which can't be had here: appends the arguments it was
// started with (the launcher's -launchTicket … -launchRegion …) to launch.log beside it, and exits.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launch.log");
        File.AppendAllText(log, DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
