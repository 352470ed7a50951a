// Stand-in for the game launcher SolleliaLauncher.exe: a program with a file version and nothing more.
static class Launcher
{
    static void Main() { }
}
