/*
 * Stand-in for the label program: does at start what the launcher expects of it. It checks its
 * own folder with InstalledIntegrity.VerifyApplication, confirms the start by creating the health
 * marker named by --update-health, and then runs until a line or the end of standard input.
 */
using CellPrint;
using PrintUpdates;

var directory = AppContext.BaseDirectory;
InstalledIntegrity.VerifyApplication(directory);
var health = Array.IndexOf(args, "--update-health");
if (health >= 0)
    File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        CommercialProfile.StorageName, "Managed", "health", args[health + 1]), "");
Console.WriteLine("CellPrintCommercial runs from " + Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)) + "; press Enter to close it.");
Console.ReadLine();
