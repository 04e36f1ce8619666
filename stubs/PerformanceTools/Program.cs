// Plain stand-ins for Visual Studio's Performance Tools (VSInstr.exe, VSPerfCmd.exe), which can't
// be had here. Started as VSInstr it keeps the assembly's uninstrumented copy as "<file>.orig",
// as the real tool does, and leaves the assembly itself as it is; started as VSPerfCmd,
// /START:<kind> /OUTPUT:<file> writes a report naming the kind of collection and /SHUTDOWN ends it.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        var tool = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        if (tool == "VSInstr")
        {
            File.Copy(args[0], args[0] + ".orig", true);
            Console.WriteLine("VSInstr stand-in: " + string.Join(" ", args));
            return 0;
        }
        if (args[0].StartsWith("/START:"))
            File.WriteAllText(args[1].Substring("/OUTPUT:".Length), "VSPerfCmd stand-in report: " + args[0].Substring("/START:".Length) + Environment.NewLine);
        Console.WriteLine("VSPerfCmd stand-in: " + string.Join(" ", args));
        return 0;
    }
}
