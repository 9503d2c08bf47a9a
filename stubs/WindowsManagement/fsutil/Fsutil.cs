// Stand-in for fsutil.exe: "fsinfo ntfsinfo C:" from the Win32_Volume instance of that drive
// (DriveLetter, BlockSize, SerialNumber) in the machine file named by STANDIN_MACHINE.
using System;
using System.Xml.Linq;
using WindowsManagement;

class Fsutil
{
    static int Main(string[] args)
    {
        if (args.Length != 3 || !string.Equals(args[0], "fsinfo", StringComparison.OrdinalIgnoreCase) || !string.Equals(args[1], "ntfsinfo", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("---- Commands Supported ----\n\nfsinfo        File System Information");
            return 1;
        }
        XElement volume = new MachineFile().Find("Win32_Volume", "DriveLetter", args[2].TrimEnd('\\'));
        if (volume == null)
        {
            Console.WriteLine("Error:  The system cannot find the path specified.");
            return 3;
        }
        ulong cluster = Convert.ToUInt64(MachineFile.Get(volume, "BlockSize"));
        Console.WriteLine("NTFS Volume Serial Number :        0x{0:x}", Convert.ToUInt64(MachineFile.Get(volume, "SerialNumber") ?? 0u));
        Console.WriteLine("Bytes Per Cluster :                {0}  ({1} KB)", cluster, cluster / 1024);
        return 0;
    }
}
