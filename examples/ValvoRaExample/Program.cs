/*
 * Runs one scripted sign-on. It loads demo.defs, connects to host DEMO on port 23 and fills two
 * mapped fields of the recognised screen. It then sends Enter, waits up to 5000 ms for MENU,
 * prints the ACCOUNTS map as XML and JSON, and stops the session.
 */
using System;
using ValvoRa;

// Signs on to the stand-in's host DEMO through mapped fields and prints the menu's accounts map.
class Program
{
    static void Main()
    {
        Console.WriteLine("service ok: " + HostConnection.versionOK);

        ScreenDefControl definitions = new ScreenDefControl();
        definitions.load("demo.defs");

        HostConnection host = new HostConnection();
        host.hostName = "DEMO";
        host.sessionPort = 23;
        host.connect();
        Console.WriteLine("connected, session key " + host.sessionKey);

        HostScreen screen = host.getScreen();
        Console.WriteLine("screen: " + screen.getScreenDef().name);
        screen.mappedSet("USERID", "DEMO");
        screen.mappedSet("PASSWORD", "SECRET");
        screen.putCommand("[enter]");
        Console.WriteLine("now on: " + screen.waitForScreen("MENU", 5000));
        Console.WriteLine(screen.mapToXML("ACCOUNTS"));
        Console.WriteLine(screen.mapToJSON("ACCOUNTS"));

        host.disconnect("stop");
        Console.WriteLine("disconnected");
    }
}
