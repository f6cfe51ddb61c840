using System;
using AlraTix.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test database server, from the ALRATIX_TEST_DB setting (tests/run.sh points it at the
/// MariaDB it starts on this machine), and a new database on it for each test.
/// </summary>
static class TestDb
{
    public static string ConnString
    {
        get { return Environment.GetEnvironmentVariable("ALRATIX_TEST_DB") ?? "server=127.0.0.1;uid=alratix;password=alratix"; }
    }

    public static AlraTix.Data.MySQL.DataProvider NewDatabase()
    {
        var provider = new AlraTix.Data.MySQL.DataProvider(ConnString);
        string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        provider.CreateDatabase(name, null);
        provider.Database = name;
        return provider;
    }
}
