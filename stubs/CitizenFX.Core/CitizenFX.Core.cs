// Stand-in for CitizenFX.Core, FXServer's C# scripting API, which cannot be had here: only the
// members that src/ServerMain.cs uses. The stand-in server in stubs/FXServer drives it.
namespace CitizenFX.Core
{
    using System;
    using System.Collections.Generic;

    public abstract class BaseScript
    {
        // The server registers these as exports of the script's resource once it has created it.
        public ExportDictionary Exports { get; } = new ExportDictionary();
    }

    public class ExportDictionary : Dictionary<string, Delegate>
    { }

    // The server console is standard output.
    public static class Debug
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void Write(string format, params object[] args)
        {
            Console.Write(format, args);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }
}

namespace CitizenFX.Core.Native
{
    // The stand-in server sets both while it runs a resource's code.
    public static class API
    {
        public static string CurrentResourceName;
        public static string InvokingResourceName;

        public static string GetCurrentResourceName()
        {
            return CurrentResourceName;
        }

        public static string GetInvokingResource()
        {
            return InvokingResourceName;
        }
    }
}
