/*
 * Runs two installer custom actions against an in-memory Session. EncodeDbProperties must write a
 * base64 copy of each database property. TestDb must log the connection settings to a file without
 * revealing the password.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using tm_ca_api_db;
using Xunit;

public class CustomActionsTests
{
    [Fact]
    public void EncodeDbProperties_WritesEveryB64_MissingOnesEmpty()
    {
        var session = new Session();
        session["DB_USERNAME"] = "sa";
        session["DB_PASSWORD"] = "pä;ss";

        Assert.Equal(ActionResult.Success, CustomActions.EncodeDbProperties(session));

        Assert.Equal("c2E=", session["DB_USERNAME_B64"]);
        // The password is decoded from base64 and then from UTF-8 to show that the non-ASCII
        // character and the semicolon survive.
        Assert.Equal("pä;ss", Encoding.UTF8.GetString(Convert.FromBase64String(session["DB_PASSWORD_B64"])));
        // Properties that were never set must still get a _B64 entry, holding the empty string.
        foreach (var name in new[] { "DB_CONNECTION", "DB_HOST", "DB_NAME", "DB_PORT" })
            Assert.True(session.Properties.ContainsKey(name + "_B64") && session[name + "_B64"] == "", name);
    }

    [Theory]
    [InlineData("secret", "(set)")]
    [InlineData("", "(empty)")]
    public void TestDb_OtherConnection_LogsPropertiesWithoutPassword(string password, string shown)
    {
        // Each case runs in its own temporary working folder, because the log file is created
        // relative to the working directory. The folder is restored and deleted in finally.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            var session = new Session();
            session["DB_CONNECTION"] = "PostgreSQL";
            session["DB_HOST"] = "127.0.0.1";
            session["DB_PASSWORD"] = password;

            Assert.Equal(ActionResult.Success, CustomActions.TestDb(session));

            // Under Mono the installer's "C:\..." path is a file of that name in the working folder.
            var log = File.ReadAllLines(Path.Combine(dir, @"C:\tm_install_log.txt"));
            Assert.Contains("DB Connection: PostgreSQL", log);
            Assert.Contains("DB Host: 127.0.0.1", log);
            Assert.Contains("DB Password: " + shown, log);
            // The empty-password case is excluded, because every line contains the empty string.
            Assert.DoesNotContain(log, l => password != "" && l.Contains(password));
            // For a PostgreSQL connection the action leaves DB_CONNECTED empty.
            Assert.Equal("", session["DB_CONNECTED"]);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(dir, true);
        }
    }
}
