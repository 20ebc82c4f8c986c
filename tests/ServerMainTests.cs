/*
 * Tests rc's ServerMain in two ways: one test calls PrintBytes directly with console output
 * captured, and the rest start the server program in stubs/FXServer with rc and a second resource
 * whose Lua calls rc's exports. Run writes that second resource into a temporary folder, types
 * console lines on standard input and returns everything printed. The assertions split that output
 * on newlines, so each Lua print gives one line.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using rc.Server;
using Xunit;

public class ServerMainTests
{
    /// <summary>
    /// Base64 IV handed unchanged to both Encrypt and Decrypt, so a ciphertext made here decrypts
    /// with the same value.
    /// </summary>
    private const string IV = "AAAAAAAAAAAAAAAAAAAAAA==";

    // Starts the stand-in server with rc from the project's root and a second resource running
    // the given Lua, types the given console lines, and returns what the server printed.
    private static string Run(string lua, string input = "")
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder until it finds rc's manifest; that folder is
        // rc's resource root.
        while (!File.Exists(Path.Combine(root, "fxmanifest.lua")))
        {
            root = Path.GetDirectoryName(root);
        }
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "fxmanifest.lua"), "fx_version 'cerulean'\ngame 'common'\nserver_script 'server.lua'\n");
        File.WriteAllText(Path.Combine(dir, "server.lua"), lua);
        // Resources start in argument order, so rc's exports are registered before the other
        // resource's Lua runs at load.
        var start = new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.Combine(root, "stubs/FXServer"), "--", "rc=" + root, "other=" + dir])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var server = Process.Start(start);
        server.StandardInput.Write(input);
        // Closing standard input ends the server's command loop, so ReadToEnd returns once the
        // process finishes.
        server.StandardInput.Close();
        var output = server.StandardOutput.ReadToEnd();
        server.WaitForExit();
        return output;
    }

    [Fact]
    public void PrintBytesWritesEachByteInDecimalFollowedByATab()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        ServerMain.PrintBytes(new byte[] { 0, 7, 255 });
        // Every byte, the last one included, is followed by a tab, so a tab sits right before the
        // end marker.
        Assert.Equal("---Start---\n0\t7\t255\t----End----\n", output.ToString());
    }

    [Fact]
    public void StartedResourceAnswersHelloServer()
    {
        // The empty Lua prints nothing, so the only output is the reply to the hello_server
        // command.
        Assert.Equal("Sure, hello.\n", Run("", "hello_server\n"));
    }

    [Fact]
    public void GenerateIVAnswersFreshBase64Of16Bytes()
    {
        var lines = Run("print(exports.rc:GenerateIV())\nprint(exports.rc:GenerateIV())").Split('\n');
        Assert.Equal(16, Convert.FromBase64String(lines[0]).Length);
        Assert.NotEqual(lines[0], lines[1]);
    }

    [Fact]
    public void EncryptHashesTheKeyAndDecryptGivesTheTextBack()
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.ASCII.GetBytes("key"));
        // AES with the SHA-256 of the key and CBC with PKCS7 padding: the 20 bytes of text pad to
        // 32, hence the length check.
        var expected = aes.EncryptCbc(Encoding.ASCII.GetBytes("twenty characters!!!"), new byte[16]);

        var lines = Run($"local c = exports.rc:Encrypt('twenty characters!!!', 'key', '{IV}')\nprint(c)\nprint(exports.rc:Decrypt(c, 'key', '{IV}'))").Split('\n');
        Assert.Equal(32, Convert.FromBase64String(lines[0]).Length);
        Assert.Equal(Convert.ToBase64String(expected), lines[0]);
        Assert.Equal("twenty characters!!!", lines[1]);

        // Text and key beyond ASCII: the key's own bytes are hashed, and the text comes back whole.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("clé"));
        expected = aes.EncryptCbc(Encoding.UTF8.GetBytes("café"), new byte[16]);
        lines = Run($"local c = exports.rc:Encrypt('café', 'clé', '{IV}')\nprint(c)\nprint(exports.rc:Decrypt(c, 'clé', '{IV}'))").Split('\n');
        Assert.Equal(Convert.ToBase64String(expected), lines[0]);
        Assert.Equal("café", lines[1]);
    }

    [Fact]
    public void DecryptWithAnotherKeyRaisesALuaErrorWithTheMessage()
    {
        // pcall passes rc as the export's self; the wrong key fails on padding, the server turns
        // that into a Lua error, and pcall prints false, a tab, then the message.
        var output = Run($"local c = exports.rc:Encrypt('text', 'key', '{IV}')\nprint(pcall(exports.rc.Decrypt, exports.rc, c, 'other key', '{IV}'))");
        Assert.StartsWith("false\t", output);
        Assert.Contains("Padding is invalid and cannot be removed.", output);
    }

    [Fact]
    public void InternalExportsRefuseOtherResources()
    {
        var output = Run($"print(#exports.rc:Internal_Encrypt('text', 'key', '{IV}'))");
        // Called from another resource, the Internal_ export prints the refusal and hands back a
        // value of length 0.
        Assert.Equal("Please use the lua based exports!\n0\n", output);
    }
}
