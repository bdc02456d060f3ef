/*
 * Tests the New DataBase dialog end to end. The constructor starts the server on port 0 so the
 * system picks a free port, and builds the dialog from that port. It shows the dialog without
 * blocking, so each test can press a button through Click. The tests then check the message boxes
 * that appeared, the databases and registrations the server recorded, and what the dialog exposes.
 * Dispose removes the whole random temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SystemUpgrade;
using Xunit;

// Drives the dialog as Program starts it, against the SQL Server stand-in on a free loopback port
// whose data folder's path holds an '_'.
public class NewDataBaseTests : IDisposable
{
    /// <summary>
    /// The random GUID folder keeps parallel or repeated runs apart, and Dispose deletes it as the
    /// parent of DataDir.
    /// </summary>
    readonly string DataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sql_data");
    readonly SqlServer Server;
    readonly NewDataBase Dialog;
    readonly string Start;
    readonly List<string> Shown = new List<string>();

    public NewDataBaseTests()
    {
        Server = new SqlServer(0, DataDir);
        Start = "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=master;user id=sa;password=x";
        Dialog = new NewDataBase { ConnectionString = Start, RoasterServer = "127.0.0.1," + Server.Port, RoasterDB = "Roaster", RoasterServerUserName = "web", RoasterServerPassword = "x" };
        Dialog.Show();
    }

    public void Dispose()
    {
        Dialog.Dispose();
        Directory.Delete(Path.GetDirectoryName(DataDir), true);
    }

    // Clicks a button of the dialog; each message box it opens is noted and closed.
    void Click(string Button, string Name = "")
    {
        // DBName is set even for buttons that may not read it, so every click starts from a known
        // name.
        Dialog.Controls["DBName"].Text = Name;
        // PerformClick blocks inside MessageBox.Show, whose modal loop still runs this WinForms
        // timer. Each tick can therefore read and close the box and let the click return.
        using (Timer Closer = new Timer { Interval = 100 })
        {
            Closer.Tick += (Sender, Args) =>
            {
                foreach (Form Open in Application.OpenForms.Cast<Form>().Where(Open => Open != Dialog).ToList())
                {
                    // The text is read by reflection from a private field named msgbox_text, so
                    // this only works where the message box form has that field.
                    Shown.Add((string)Open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Open));
                    Open.Close();
                }
            };
            Closer.Start();
            ((Button)Dialog.Controls[Button]).PerformClick();
        }
    }

    [Fact]
    public void CreateMakesTheNamedDatabaseInTheDataFolderAndCloses()
    {
        // The name holds a semicolon, a quote and a bracket, so the test shows that all three
        // survive the SQL and the connection string.
        Click("button1", "Sales; 'Q]");
        Assert.Empty(Shown);
        // The files must land next to master.mdf, the folder the server reports, under the names
        // Name.mdf and Name_log.ldf.
        Assert.True(File.Exists(Path.Combine(DataDir, "Sales; 'Q].mdf")) && File.Exists(Path.Combine(DataDir, "Sales; 'Q]_log.ldf")));
        Assert.Equal("SIMPLE", Server.Databases["Sales; 'Q]"]);
        Assert.Equal("Sales; 'Q]", Dialog.NewDB);
        // The catalog is quoted because the name holds ';' and '\''; the password is expected as
        // the literal text shown.
        Assert.Equal("Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=\"Sales; 'Q]\";user id=sa;password=<password>", Dialog.ConnectionString);
        Assert.True(Dialog.IsDisposed);
    }

    [Fact]
    public void CreateWithNoNameShowsAMessageAndSendsNothing()
    {
        Click("button1");
        Assert.Equal(new[] { "DataBase Name Missing" }, Shown);
        Assert.Empty(Server.Databases);
        Assert.True(Dialog.Visible);
    }

    [Fact]
    public void CreateOfAnExistingNameShowsTheServersErrorAndStaysOpen()
    {
        // The server's dictionary ignores case, so "sales" below collides with this entry.
        Server.Databases["Sales"] = "FULL";
        Click("button1", "sales");
        // Mono's SqlClient gives the server's message twice in the exception's text.
        Assert.StartsWith("Database 'sales' already exists. Choose a different database name.", Assert.Single(Shown));
        Assert.Equal("FULL", Server.Databases.Single().Value);
        Assert.Equal("", Dialog.NewDB);
        Assert.Equal(Start, Dialog.ConnectionString);
        Assert.True(Dialog.Visible);
    }

    [Fact]
    public void Button2CreatesAndRegistersFiveWebDatabases()
    {
        Click("button2");
        Assert.Equal(new[] { "DataBase Created and is Ready to Work" }, Shown);
        Assert.Equal(5, Server.Registered.Count);
        // Each name must be 32 uppercase hexadecimal characters.
        Assert.All(Server.Registered, Name => Assert.Matches("^[0-9A-F]{32}$", Name));
        // The registered names and the created databases must be the same set, with nothing extra
        // on either side.
        Assert.Equal(Server.Registered.OrderBy(Name => Name), Server.Databases.Keys.OrderBy(Name => Name));
        Assert.All(Server.Databases.Values, Model => Assert.Equal("SIMPLE", Model));
        Assert.Equal(Start, Dialog.ConnectionString);
    }
}
