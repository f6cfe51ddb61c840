/*
 * Integration tests for the MySQL data provider against a server reached through TestDb, plus the
 * DataHelper utilities. They check how the connection properties and the connection string rebuild
 * each other, and that connecting fails on missing or wrong credentials. They check that database
 * creation reports progress and leaves a versioned database, and cover transactions, parameterised
 * commands, the CommandExecuted event, command timeouts and failed statements. Tests that write
 * rows work in a database from TestDb.NewDatabase or in one they create under a random name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlraTix.Data;
using Xunit;
using MySqlProvider = AlraTix.Data.MySQL.DataProvider;

public class ConnectionTests
{
    [Fact]
    public void ConnectionPropertiesAndConnStringFollowEachOther()
    {
        // Setting the properties builds the string in a fixed key order; the database name is
        // quoted and a utf8 character set is appended.
        var provider = new MySqlProvider { Server = "db1", User = "u", Password = "p", Database = "shop", ConnectTimeout = 7 };
        Assert.Equal("server=db1;uid=u;password=p;database='shop';connection timeout=7;character set=utf8;", provider.ConnString);
        // Assigning the string back parses it, and the quotes around the database name are
        // stripped rather than kept as part of the name.
        provider.ConnString = provider.ConnString;
        Assert.Equal("shop", provider.Database);

        // Parsing accepts mixed-case keys with spaces and the User Id spelling, turns a timeout
        // that is not a number into 0 and skips a segment without an equals sign.
        provider.ConnString = "Server=db2; User Id=v; Password=q; Database=store; Connection Timeout=x; junk";
        Assert.Equal(new object[] { "db2", "v", "q", "store", 0 },
            new object[] { provider.Server, provider.User, provider.Password, provider.Database, provider.ConnectTimeout });
    }

    [Fact]
    public void TryConnectNeedsServerAndUserAndTheRightPassword()
    {
        var provider = new MySqlProvider(TestDb.ConnString);
        // TestDb.ConnString must reach a running server; the checks below then blank one property
        // at a time and restore it before blanking the next.
        Assert.True(provider.TryConnect());

        string server = provider.Server;
        provider.Server = "";
        // An empty Server or User gives a plain Exception with this exact message.
        Assert.Equal("The connection parameters are not properly set.", Assert.Throws<Exception>(() => provider.TryConnect()).Message);
        provider.Server = server;
        provider.User = "";
        Assert.Equal("The connection parameters are not properly set.", Assert.Throws<Exception>(() => provider.TryConnect()).Message);

        provider = new MySqlProvider(TestDb.ConnString) { Password = "wrong" };
        // ThrowsAny accepts any exception type for a wrong password, unlike the exact Exception
        // type required above.
        Assert.ThrowsAny<Exception>(() => provider.TryConnect());
    }

    [Fact]
    public void CreateDatabaseRunsTheScriptAndReportsEachStatement()
    {
        var provider = new MySqlProvider(TestDb.ConnString);
        // A random 12-hex-digit suffix keeps each run's database name unique, so CREATE DATABASE
        // does not collide with an earlier run.
        string name = "c" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var percents = new List<double>();
        // The callback gets a percentage and a message; the test keeps only the percentages, which
        // must number more than ten, never decrease and end at exactly 100.
        provider.CreateDatabase(name, (percent, message) => percents.Add(percent));

        Assert.True(percents.Count > 10);
        Assert.Equal(percents.OrderBy(p => p), percents);
        Assert.Equal(100, percents.Last());
        Assert.Contains(name, provider.GetDatabases());
        // GetDatabases hides the server's own system schemas.
        Assert.DoesNotContain("mysql", provider.GetDatabases());
        Assert.DoesNotContain("information_schema", provider.GetDatabases());

        // CheckDatabase is false until Database names the new database, and false again for a name
        // that does not exist.
        Assert.False(provider.CheckDatabase());
        provider.Database = name;
        Assert.True(provider.CheckDatabase());
        Assert.Equal(provider.ProviderVersion, provider.GetVersion());
        Assert.True(provider.CheckCompatable(provider.GetVersion()));
        // An older version string is rejected as incompatible.
        Assert.False(provider.CheckCompatable("3.05"));
        provider.Database = name + "x";
        Assert.False(provider.CheckDatabase());

        // The database exists now, so the first statement fails.
        provider.Database = "";
        // The exception message carries the failing SQL, with the database name in backquotes.
        var error = Assert.Throws<SQLSyntaxException>(() => provider.CreateDatabase(name, null));
        Assert.Contains("CREATE DATABASE `" + name + "`", error.Message);
    }

    [Fact]
    public void CreateDatabaseShowsItsProgressDialog()
    {
        var provider = new MySqlProvider(TestDb.ConnString);
        string name = "d" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // Called without a callback, CreateDatabase shows a progress dialog; the last assertion
        // checks that no form is left open afterwards.
        provider.CreateDatabase(name);
        provider.Database = name;
        // A newly created database reports schema version 3.06.
        Assert.Equal("3.06", provider.GetVersion());
        Assert.Empty(System.Windows.Forms.Application.OpenForms.Cast<object>());
    }

    [Fact]
    public void TransactionsCommitAndRollBack()
    {
        var provider = TestDb.NewDatabase();
        Assert.False(provider.IsTransactionOpen);
        provider.BeginTransaction();
        Assert.True(provider.IsTransactionOpen);
        provider.ExecuteNonQuery("INSERT INTO users SET Name = ?name", new DbParam("?name", "kept"));
        // count(*) comes back as a long, and the uncommitted row is already visible inside the
        // open transaction.
        Assert.Equal(1L, provider.ExecuteScalar("SELECT count(*) FROM users"));
        provider.CommitTransaction();
        Assert.False(provider.IsTransactionOpen);

        provider.BeginTransaction();
        provider.ExecuteNonQuery("INSERT INTO users SET Name = ?name", new DbParam("?name", "gone"));
        provider.RollbackTransaction();
        Assert.False(provider.IsTransactionOpen);
        // After the rollback only the committed row is left, so group_concat yields a single name.
        Assert.Equal("kept", provider.ExecuteScalar("SELECT group_concat(Name) FROM users"));
    }

    [Fact]
    public void CommandsTakeParametersAndRaiseCommandExecuted()
    {
        var provider = TestDb.NewDatabase();
        var executed = new List<DataCommandEventArgs>();
        provider.CommandExecuted += (sender, e) => executed.Add(e);
        DateTime before = DateTime.Now;

        // ExecuteNonQuery returns the number of affected rows, here one per VALUES tuple.
        Assert.Equal(2, provider.ExecuteNonQuery("INSERT INTO objects (Name) VALUES (?a), (?b)", new DbParam("?a", "One"), new DbParam("?b", "Two")));
        Assert.Equal("Two", provider.ExecuteScalar("SELECT Name FROM objects WHERE ID = ?id", new DbParam("?id", 2)));
        Assert.Equal("One", provider.ExecuteDatatable("SELECT Name FROM objects WHERE Name LIKE ?n", new DbParam("?n", "O%")).Rows[0][0]);
        using (var reader = provider.ExecuteReader("SELECT Name FROM objects ORDER BY ID"))
        {
            Assert.True(reader.Read());
            Assert.Equal("One", reader.GetString(0));
        }

        // Each of the four calls, the reader included, raises CommandExecuted once.
        Assert.Equal(4, executed.Count);
        Assert.StartsWith("INSERT INTO objects", executed[0].Command);
        Assert.True(executed[0].StartAt >= before.AddSeconds(-1));
        // The event's parameter list keeps the order in which the parameters were passed.
        Assert.Equal("?b", executed[0].Parameters[1].ParameterName);

        // A failed statement closes its connection, so the next one reuses it from the pool.
        string connections = "SELECT count(*) FROM information_schema.PROCESSLIST WHERE DB = DATABASE()";
        object open = provider.ExecuteScalar(connections);
        for (int i = 0; i < 3; i++)
            Assert.Throws<DBConnectionLostException>(() => provider.ExecuteNonQuery("INSERT INTO nosuchtable SET Name = 'x'"));
        // If a failed statement leaked its connection, the process count would have risen by
        // three.
        Assert.Equal(open, provider.ExecuteScalar(connections));
    }

    [Fact]
    public void ACommandPastTheTimeoutEndsAsConnectionLostAndTheNextOneWorks()
    {
        var provider = TestDb.NewDatabase();
        for (int i = 0; i < 4; i++)
        {
            // CommandTimeout is raised again at the end of each pass, so it is lowered here; four
            // passes show that recovery holds more than once.
            provider.CommandTimeout = 1;
            var started = DateTime.Now;
            // SLEEP(4) outlasts the timeout of 1; the timeout surfaces as a syntax exception
            // wrapping a lost connection and must end well before the query would.
            var error = Assert.Throws<SQLSyntaxException>(() => provider.ExecuteDatatable("SELECT SLEEP(4)"));
            Assert.IsType<DBConnectionLostException>(error.InnerException);
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(3));
            provider.CommandTimeout = 10000;
            // The next command on the same provider succeeds, so the timed-out connection does not
            // spoil later calls.
            Assert.Equal("3.06", provider.ExecuteDatatable("SELECT Version FROM system").Rows[0][0]);
        }
    }

    [Fact]
    public void DataHelperRunsProgramsAndBuildsFolders()
    {
        // These assertions assume the tests run on Linux with uname and sh available.
        Assert.Equal(PlatformTypes.Linux, DataHelper.Platform);
        var output = new StringBuilder();
        // RunApplication returns the process exit code and appends its standard output, trailing
        // newline included, to the builder.
        Assert.Equal(0, DataHelper.RunApplication("uname", "-s", null, output, true, false));
        Assert.Equal("Linux" + Environment.NewLine, output.ToString());
        Assert.Equal(1, DataHelper.RunApplication("sh", "-c \"exit 1\"", null, null, true, false));
        // A program that cannot be started gives -1 rather than an exception.
        Assert.Equal(-1, DataHelper.RunApplication("no-such-program", "", null, null, true, false));

        // Shared data lives under CommonApplicationData, then the company and product names; the
        // devices file sits in the per-user folder instead.
        string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataHelper.CompanyName, DataHelper.ProductName);
        Assert.Equal(common, DataHelper.CommonAppDataFolder);
        Assert.Equal(Path.Combine(common, "Updates"), DataHelper.UpdatesFolder);
        Assert.Equal(Path.Combine(DataHelper.UserAppDataFolder, "devices.xml"), DataHelper.DevicesFile);
    }
}
