using AutoVerk.Example;

// The example host: a stand-in world with the plug-in loaded, driven a line at a time from standard
// input (wait, key, click, choose, set, drag, look, or a console line); what the game shows is printed.
using (var driver = new Driver(print: System.Console.WriteLine))
{
    string line;
    while ((line = System.Console.ReadLine()) != null)
        driver.Line(line);
}
return 0;
