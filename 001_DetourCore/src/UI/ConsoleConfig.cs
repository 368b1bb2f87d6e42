/*
 * Plain settings holder with three public fields, defaulting to false, 4322 and false.
 */
namespace DetourCore.UI;

class ConsoleConfig
{
    public bool HideConsoleOnStart = false;
    public int CPort = 4322;
    public bool MinimizeToTray = false;
}
