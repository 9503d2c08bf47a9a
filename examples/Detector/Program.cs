// Example host of the detector library: detects this machine in full, or one section by its
// handler's name, or checks an account's folder access or logon permission, and writes the table
// as ExtractedParamsDS XML (the format DetectorDevices writes). Detector plug-ins are loaded from
// DetectorPlugin/ beside this program.
using System;
using Detector.DataManagement;
using DetectorLibrary;
using SRCommon;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: Detector.exe <output.xml> [handler name, e.g. Services]");
            Console.WriteLine("       Detector.exe <output.xml> /folderaccess <user> <password> <folder>");
            Console.WriteLine("       Detector.exe <output.xml> /permission <user> <password> <logon type> <is admin: true|false>");
            return 1;
        }
        DetectorManager manager = new DetectorManager(new ConnectionInfo());
        ExtractedParamsTableWrap table;
        if (args.Length == 5 && args[1] == "/folderaccess")
            table = manager.CheckFolderAccess(args[2], args[3], args[4]);
        else if (args.Length == 6 && args[1] == "/permission")
            table = manager.checkUserPermission(args[2], args[3], args[4], args[5]);
        else
            table = args.Length > 1 ? manager.GetSingleSection(args[1]) : manager.PerformFullDetection(args[0], Guid.NewGuid().ToString());
        if (table == null)
        {
            Console.WriteLine(manager.IsConnected ? "No handler named " + args[1] : "Not connected");
            return 1;
        }
        table.ParamsDS.WriteXml(args[0]);
        Console.WriteLine("{0} parameters written to {1}", table.ParamsDS.ParamsTable.Rows.Count, args[0]);
        return 0;
    }
}
