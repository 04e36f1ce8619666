// A plain stand-in for a test framework's GUI application (NUnit's GUI runner, which can't be had
// here): it says which test assembly it was started on, and ends.
using System;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("NUnit GUI stand-in: opened " + string.Join(" ", args));
    }
}
