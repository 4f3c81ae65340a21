// The host's part, which the maker's server host plays in production: it creates the three host services
// on one database and sets them going. Usage: example <database file> <service flags> [host SQL script]
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using ILVSLib;
using cyvaTec;

// Exit codes: 2 for bad usage, 1 for a failure, 0 for success.
if (args.Length < 2)
{
    Console.WriteLine("Usage: example <database file> <service flags> [host SQL script]");
    return 2;
}
DatastoreSpec dsSpec = new DatastoreSpec { ConnectionString = "Data Source=" + args[0], ServiceSpecificFlags = args[1] };
try
{
    // Runs before the other services: it logs in the flags' UserCode and sets
    // ilLIB.AppFlags.UserGID, the user whose measurements the projects service shows.
    new prjvApplicationManagementHostServices(dsSpec).Initialize();
    Console.WriteLine("User: " + ilLIB.AppFlags.UserGID);

    // Read only for its effect: opening it creates the library tables with their default rows,
    // once per database.
    _ = new prjvLibHostServices(dsSpec).Datastore;

    prjvProjectsHostServices projects = new prjvProjectsHostServices(dsSpec);
    if (args.Length > 2)
    {
        // Runs before InitProject, which opens the BudgetCode flag's budget from the tables this
        // script gives.
        projects.Datastore.ExecMultipleScripts(File.ReadAllText(args[2]), null);
    }
    Console.WriteLine("Project: " + projects.InitProject(Guid.NewGuid(), Guid.Empty));
    Print(projects.LoadWBS(Guid.NewGuid(), null));
    Print(projects.LoadWBSSubset(Guid.NewGuid(), null));
    Print(projects.LoadWBSMeasurementsTree(Guid.NewGuid(), null));
    return 0;
}
catch (Exception e)
{
    Console.WriteLine("Error: " + e.Message);
    return 1;
}

static void Print(DataTable dt)
{
    Console.WriteLine();
    Console.WriteLine(dt.TableName + ": " + string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    foreach (DataRow row in dt.Rows)
    {
        Console.WriteLine(string.Join(" | ", row.ItemArray));
    }
}
