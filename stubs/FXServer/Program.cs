// Stand-in for FXServer, the game's server, which cannot be had here. It starts the resources
// named on its command line in order, as `ensure` does: each as name=folder, or as a folder named
// after itself. From each fxmanifest.lua it loads the listed .net.dll files, creating every
// BaseScript in them, and runs the listed .lua files on Lua 5.4 (NLua), one state a resource.
// Then it runs the console commands that it reads from standard input.
using System.Reflection;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using NLua;

var resources = new Dictionary<string, Resource>();
var commands = new Dictionary<string, Action>();
foreach (var arg in args)
{
    var dir = arg.Split('=')[^1];
    var name = arg.Contains('=') ? arg.Split('=')[0] : Path.GetFileName(Path.GetFullPath(dir).TrimEnd('/'));
    var resource = resources[name] = new Resource(name, resources);
    API.CurrentResourceName = name;
    foreach (var file in Resource.ServerScripts(dir).Select(script => Path.Combine(dir, script)))
    {
        if (!file.EndsWith(".dll"))
        {
            resource.Lua.DoFile(file);
            continue;
        }
        foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(type => type.IsSubclassOf(typeof(BaseScript))))
        {
            var script = (BaseScript)Activator.CreateInstance(type);
            foreach (var export in script.Exports)
            {
                resource.Exports[export.Key] = values => new[] { export.Value.DynamicInvoke(values) };
            }
            foreach (var method in type.GetMethods())
            {
                foreach (var command in method.GetCustomAttributes<CommandAttribute>())
                {
                    commands[command.Command] = () =>
                    {
                        API.CurrentResourceName = name;
                        method.Invoke(script, null);
                    };
                }
            }
        }
    }
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var command = line.Trim().Split(' ')[0];
    if (commands.TryGetValue(command, out var run))
    {
        run();
    }
    else if (command != "")
    {
        Console.WriteLine($"No such command {command}.");
    }
}

public class Resource
{
    // What FXServer gives a server script: GetCurrentResourceName, exports and print.
    private const string Globals = @"
        local host, name = ...
        function GetCurrentResourceName() return name end
        function print(...)
            local values = table.pack(...)
            for i = 1, values.n do values[i] = tostring(values[i]) end
            host:Print(table.concat(values, '\t'))
        end
        exports = setmetatable({}, {
            __call = function(_, export, fn) host:Export(export, fn) end,
            __index = function(_, resource)
                return setmetatable({}, { __index = function(_, export)
                    return function(_, ...)
                        local result = host:Call(resource, export, ...)
                        if not result[1] then error(result[2], 2) end
                        return table.unpack(result, 2, result.n)
                    end
                end })
            end
        })";

    // Runs a manifest in a Lua state of its own, where every directive but the server scripts
    // is passed over.
    private const string Manifest = @"
        local scripts = {}
        setmetatable(_G, { __index = function(_, directive)
            return function(value)
                if directive == 'server_script' or directive == 'server_scripts' then
                    for _, file in ipairs(type(value) == 'table' and value or { value }) do
                        scripts[#scripts + 1] = file
                    end
                end
            end
        end })
        load(manifest)()
        return scripts";

    public readonly Lua Lua = new Lua();
    public readonly Dictionary<string, Func<object[], object[]>> Exports = new();
    private readonly string name;
    private readonly Dictionary<string, Resource> resources;

    public Resource(string name, Dictionary<string, Resource> resources)
    {
        this.name = name;
        this.resources = resources;
        // FXServer hands strings between Lua and C# as UTF-8.
        Lua.State.Encoding = System.Text.Encoding.UTF8;
        Lua.LoadString(Globals, "globals").Call(this, name);
    }

    public static List<string> ServerScripts(string dir)
    {
        using var lua = new Lua();
        lua["manifest"] = File.ReadAllText(Path.Combine(dir, "fxmanifest.lua"));
        return ((LuaTable)lua.DoString(Manifest)[0]).Values.Cast<string>().ToList();
    }

    public void Print(string text)
    {
        Console.WriteLine(text);
    }

    public void Export(string export, LuaFunction fn)
    {
        Exports[export] = fn.Call;
    }

    // Calls an export of any resource for this resource's Lua, and answers { true, results... },
    // an object[] result as a table, or { false, message } when the export fails.
    public LuaTable Call(string resource, string export, params object[] values)
    {
        var (current, invoking) = (API.CurrentResourceName, API.InvokingResourceName);
        (API.CurrentResourceName, API.InvokingResourceName) = (resource, name);
        try
        {
            var results = resources[resource].Exports[export](values);
            return Pack(results.Select(result => result is object[] table ? Pack(table) : result).Prepend(true).ToArray());
        }
        catch (Exception e)
        {
            return Pack(false, e.GetBaseException().Message);
        }
        finally
        {
            (API.CurrentResourceName, API.InvokingResourceName) = (current, invoking);
        }
    }

    private LuaTable Pack(params object[] values)
    {
        return (LuaTable)Lua.GetFunction("table.pack").Call(values)[0];
    }
}
