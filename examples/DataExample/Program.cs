using System;
using AlraTix.Data.MySQL;

// Creates a new database through the progress dialog.
// Usage: mono DataExample.exe SERVER USER PASSWORD [DATABASE]
class Program
{
    static void Main(string[] args)
    {
        var provider = new DataProvider(args[0], args[1], args[2]);
        string name = args.Length > 3 ? args[3] : "alratix_example_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        provider.CreateDatabase(name);
        provider.Database = name;
        Console.WriteLine("Created database {0}, version {1}", name, provider.GetVersion());
    }
}
