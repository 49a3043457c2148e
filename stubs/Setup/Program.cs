// Stand-in for the BoatApp Windows installer, which can't be had here: it installs nothing, and
// writes the arguments it was started with into setup.log beside itself, then exits.
using System;
using System.IO;

static class Setup {
    static void Main(string[] args) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.log"), string.Join(" ", args));
    }
}
