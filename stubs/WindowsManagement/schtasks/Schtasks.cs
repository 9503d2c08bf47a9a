// Stand-in for schtasks.exe: "/Change /TN NAME /ENABLE|/DISABLE" on the MSFT_ScheduledTask
// instances (TaskName, State) of the machine file named by STANDIN_MACHINE.
using System;
using System.Xml.Linq;
using WindowsManagement;

class Schtasks
{
    static int Main(string[] args)
    {
        string name = null;
        string state = null;
        bool change = false;
        for (int i = 0; i < args.Length; i++)
        {
            // Unrecognized switches are skipped silently here, whereas schtasks.exe rejects them
            // with an invalid-argument error.
            switch (args[i].ToUpperInvariant())
            {
                case "/CHANGE": change = true; break;
                case "/ENABLE": state = "Ready"; break;
                case "/DISABLE": state = "Disabled"; break;
                case "/TN": name = ++i < args.Length ? args[i] : null; break;
            }
        }
        if (!change || name == null || state == null)
        {
            Console.WriteLine("ERROR: Invalid syntax.");
            return 1;
        }
        var machine = new MachineFile();
        XElement task = machine.Find("MSFT_ScheduledTask", "TaskName", name);
        if (task == null)
        {
            Console.WriteLine("ERROR: The system cannot find the file specified.");
            return 1;
        }
        MachineFile.Set(task, "State", state);
        machine.Save();
        Console.WriteLine("SUCCESS: The parameters of scheduled task \"{0}\" have been changed.", name);
        return 0;
    }
}
