/*
 * Runs xUnit tests of the three host services on a temporary SQLite file. The tests check results
 * both through the services and through separate Datastore connections that query the tables
 * directly. OpenBudget keeps the order the services need: the application-management service's
 * Initialize first, so that the static ilLIB.AppFlags.UserGID holds the logged-in user, then the
 * projects service and its Datastore, then the budget script, then InitProject. AppFlags is shared
 * by every service instance, so a test that reads UserGID first logs a user in.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using cyvaTec;
using Xunit;

// Each test plays the host on a new database: the three host services of src/Host on one DatastoreSpec,
// with example/budget.sql as the host's budget B1 (01, 01.01, 01.02, 02, 02.01, 02.01.01, 02.01.02, 02.02).
public class HostServicesTests : IDisposable
{
    /// <summary>
    /// BudgetCode picks budget B1 from budget.sql and UserCode the user to log in; tests append
    /// further ';'-separated tokens such as CostCode.
    /// </summary>
    const string Flags = "BudgetCode=B1;UserCode=anna";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own database file, which
    /// Dispose deletes.
    /// </summary>
    readonly string m_File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

    public void Dispose() { File.Delete(m_File); }

    DatastoreSpec Spec(string flags)
    {
        return new DatastoreSpec { ConnectionString = "Data Source=" + m_File, ServiceSpecificFlags = flags };
    }

    /// <summary>
    /// Each read opens a new connection to the same file, so checks see only what the services
    /// wrote to the database.
    /// </summary>
    Datastore Db { get { return Datastores.CreateDatastore("Data Source=" + m_File, ConnectionType.SQLSERVER); } }

    /// <summary>
    /// Takes the first column of the first row as text; a query with no rows throws instead of
    /// giving null.
    /// </summary>
    string Scalar(string sql) { return Db.CreateAndLoadDatatable("t", sql).Rows[0][0].ToString(); }

    /// <summary>
    /// For example, WP("01") is the parent expected for 01.01 and 01.02.
    /// </summary>
    string WP(string costCode) { return Scalar(string.Format("Select WPGID From alcPMWPsInterfaceToPrjv Where prjvCostCode = '{0}'", costCode)); }

    /// <summary>
    /// DBNull gives an empty string and a Guid its lower-case text, which is why the expected
    /// values below contain "" and GUID strings.
    /// </summary>
    static string[] Column(DataTable dt, string name) { return dt.Rows.Cast<DataRow>().Select(r => r[name].ToString()).ToArray(); }

    // the host's part: logs in the flags' user, gives the budget once and opens it as a project
    prjvProjectsHostServices OpenBudget(string flags = Flags)
    {
        new prjvApplicationManagementHostServices(Spec(flags)).Initialize();
        prjvProjectsHostServices projects = new prjvProjectsHostServices(Spec(flags));
        // The budget script runs only when BudgetRecords is absent, so calling OpenBudget again on
        // the same file keeps rows that a test added.
        if (!projects.Datastore.TableExists("BudgetRecords"))
        {
            projects.Datastore.ExecMultipleScripts(File.ReadAllText("budget.sql"), null);
        }
        projects.InitProject(Guid.NewGuid(), Guid.Empty);
        return projects;
    }

    [Fact]
    public void InitializeSetsTheFlagsAndLogsInTheUserCode()
    {
        new prjvApplicationManagementHostServices(Spec("UserCode=anna")).Initialize();
        string anna = ilLIB.AppFlags.UserGID;
        Assert.True(ilLIB.AppFlags.DisableUserLogin && ilLIB.AppFlags.DisableNewProject && !ilLIB.AppFlags.IsStandAlone);
        Assert.Equal(Scalar("Select UserGID From alcAMUsers Where UserCode = 'anna'"), anna);

        // With no UserCode in the flags, UserGID is expected back at the empty GUID, not left at
        // anna's.
        new prjvApplicationManagementHostServices(Spec("BudgetCode=B1")).Initialize();
        Assert.Equal(Guid.Empty.ToString(), ilLIB.AppFlags.UserGID);

        // Logging anna in again must give the GID stored the first time, so an existing user is
        // found rather than added twice.
        new prjvApplicationManagementHostServices(Spec("UserCode=anna")).Initialize();
        Assert.Equal(anna, ilLIB.AppFlags.UserGID);
    }

    [Fact]
    public void LibraryIsCreatedWithItsDefaultRowsOnce()
    {
        int rows = new prjvLibHostServices(Spec("")).Datastore.CreateAndLoadDatatable("t", "Select * From alcLIBMeasurements").Rows.Count;
        Assert.True(rows > 0);
        // A second service on the same file must add no default rows again, so the count stays the
        // same.
        Assert.Equal(rows, new prjvLibHostServices(Spec("")).Datastore.CreateAndLoadDatatable("t", "Select * From alcLIBMeasurements").Rows.Count);
    }

    [Fact]
    public void ProjectsDatabaseIsCreatedOnceWithTheInterfaceTable()
    {
        Datastore ds = new prjvProjectsHostServices(Spec(Flags)).Datastore;
        Assert.True(ds.TableExists("alcPMWPsInterfaceToPrjv") && ds.TableExists("alcPMProjects") && ds.TableExists("alcDBStatus"));
        ds = new prjvProjectsHostServices(Spec(Flags)).Datastore;
        // One alcDBStatus row after two services means the status row is written only when the
        // database is first created.
        Assert.Equal("1", Scalar("Select Count(*) From alcDBStatus"));
    }

    [Fact]
    public void InitProjectOpensTheBudgetAsAProjectWithItsWorkPackages()
    {
        string proj = OpenBudget().ProjGID;
        Assert.Equal(proj, Scalar("Select ProjGID From alcPMProjects Where ProjCode = 'B1'"));
        DataTable wps = Db.CreateAndLoadDatatable("t", "Select * From alcPMWPsInterfaceToPrjv Order By prjvCostCode");
        // Traced from the cost codes: codes that have children (01, 02, 02.01) are A002 and leaves
        // are A003, whatever their depth. ObjPos counts 1, 2 among siblings, and each parent is
        // the code one level up, or the project for 01 and 02.
        Assert.Equal(new[] { "01", "01.01", "01.02", "02", "02.01", "02.01.01", "02.01.02", "02.02" }, Column(wps, "prjvCostCode"));
        Assert.Equal(new[] { "A002", "A003", "A003", "A002", "A002", "A003", "A003", "A003" }, Column(wps, "ObjType"));
        Assert.Equal(new[] { "1", "1", "2", "2", "1", "1", "2", "2" }, Column(wps, "ObjPos"));
        Assert.Equal(new[] { proj, WP("01"), WP("01"), proj, WP("02"), WP("02.01"), WP("02.01"), WP("02") }, Column(wps, "ObjParentGID"));

        Assert.Equal(proj, OpenBudget().ProjGID);
        Db.ExecMultipleScripts("Insert Into BudgetRecords Values ('B1', '02.03', 3, 'Walls', 'm2')", null);
        OpenBudget();
        DataTable again = Db.CreateAndLoadDatatable("t", "Select * From alcPMWPsInterfaceToPrjv Order By prjvCostCode");
        Assert.Equal("1", Scalar("Select Count(*) From alcPMProjects"));
        Assert.Equal(Column(wps, "WPGID").Append(again.Rows[8]["WPGID"].ToString()), Column(again, "WPGID"));
        Assert.Equal(new[] { "02.03", WP("02"), "A003", "3" }, new[] { "prjvCostCode", "ObjParentGID", "ObjType", "ObjPos" }.Select(c => again.Rows[8][c].ToString()));

        // Without BudgetCode in the flags, InitProject is expected to throw with exactly this
        // message.
        Exception e = Assert.ThrowsAny<Exception>(() => new prjvProjectsHostServices(Spec("UserCode=anna")).InitProject(Guid.NewGuid(), Guid.Empty));
        Assert.Equal("BudgetCode not given", e.Message);
    }

    [Fact]
    public void LoadWBSGivesTheWorkPackagesAndTheSubsetKeepsToTheCostCodesBranch()
    {
        prjvProjectsHostServices projects = OpenBudget();
        Assert.Equal(8, projects.LoadWBS(Guid.NewGuid(), null).Rows.Count);
        // A WBSLoadParams with a WPId narrows LoadWBS to that one package, while null gives all
        // eight.
        DataTable one = projects.LoadWBS(Guid.NewGuid(), new WBSLoadParams { WPId = new Guid(WP("01.02")) });
        Assert.Equal(new[] { "01.02" }, Column(one, "WPCode"));

        // CostCode=02.01.02 gives the whole top-level 02 subtree and none of 01's three packages;
        // the codes are sorted because the test does not fix the row order.
        DataTable subset = OpenBudget(Flags + ";CostCode=02.01.02").LoadWBSSubset(Guid.NewGuid(), null);
        Assert.Equal(new[] { "02", "02.01", "02.01.01", "02.01.02", "02.02" }, Column(subset, "WPCode").OrderBy(c => c));
        Assert.Equal(DataItem.WBSprjv.ToString(), subset.TableName);
    }

    [Fact]
    public void LoadWBSMeasurementsTreeGivesTheUsersMeasurementsUnderTheirWorkPackages()
    {
        // Logs bob in first, so that the measurement he owns exists for anna's tree to leave out;
        // the next OpenBudget logs anna in again.
        OpenBudget("BudgetCode=B1;UserCode=bob");
        string bob = ilLIB.AppFlags.UserGID;
        prjvProjectsHostServices projects = OpenBudget(Flags + ";CostCode=01.02");
        Guid m1 = Guid.NewGuid(), m2 = Guid.NewGuid();
        Db.ExecMultipleScripts(string.Format(
            "Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDescr, MSRMNTOwnerGID) Values ('{0}', '{3}', 'T1', '{4}'), ('{1}', '{3}', 'T2', '{4}'), ('{2}', '{3}', 'B1', '{5}');\n" +
            "Insert Into alcPMMeasurementWPs (MSRMNTGID, ProjGID, WPGID, Value) Values ('{0}', '{3}', '{6}', 12.5), ('{1}', '{3}', '{6}', 2.5), ('{1}', '{3}', '{7}', 4), ('{2}', '{3}', '{8}', 7)",
            m1, m2, Guid.NewGuid(), projects.ProjGID, ilLIB.AppFlags.UserGID, bob, WP("01.01"), WP("02.02"), WP("01.02")), null);

        DataTable tree = projects.LoadWBSMeasurementsTree(Guid.NewGuid(), null);
        // The CostCode=01.02 branch gives 01, 01.01 and 01.02, then anna's two measurement rows
        // with no WPCode. Qnt traced: 01.01 gets 12.5 + 2.5 = 15, 01.02 gets bob's 7, and m2 shows
        // only its 2.5 on 01.01, because its 4 on 02.02 lies outside the branch.
        Assert.Equal(new[] { "01", "01.01", "01.02", "", "" }, Column(tree, "WPCode"));
        // a work package's Qnt sums all its measurements in the project, as the code's query does; the rows are anna's
        Assert.Equal(new[] { "", "15", "7", "12.5", "2.5" }, Column(tree, "Qnt"));
        Assert.Equal(new[] { WP("01.01"), WP("01.01") }, Column(tree, "ObjParentGID").Skip(3));
        // From the third row on, 01.02 carries the empty GUID because a package row has no
        // measurement, then come m1 and m2.
        Assert.Equal(new[] { Guid.Empty.ToString(), m1.ToString(), m2.ToString() }, Column(tree, "MSRMNTGID").Skip(2));
        // The Datastore marks columns without a base table read-only, so these three must have
        // been made writable after loading.
        Assert.All(new[] { "MeasurementVisible", "Qnt", "WPDescr" }, c => Assert.False(tree.Columns[c].ReadOnly));

        // A measurement GID passed as prms narrows the tree to that measurement's rows: m2 alone,
        // with its 2.5 under 01.01.
        DataTable m2Rows = projects.LoadWBSMeasurementsTree(Guid.NewGuid(), m2.ToString());
        Assert.Equal(new[] { "2.5" }, Column(m2Rows, "Qnt"));
        Assert.Equal(new[] { WP("01.01") }, Column(m2Rows, "ObjParentGID"));
    }

    [Fact]
    public void SaveWBSPassesAnUnchangedTableAndThrowsOnAChangedOne()
    {
        prjvProjectsHostServices projects = OpenBudget();
        DataTable wbs = projects.LoadWBS(Guid.NewGuid(), null);
        // An unchanged table must pass; after one edited cell, the same call is expected to throw
        // this message.
        projects.SaveWBS(Guid.NewGuid(), wbs, null, null);
        wbs.Rows[0]["WPDescr"] = "changed";
        Exception e = Assert.ThrowsAny<Exception>(() => projects.SaveWBS(Guid.NewGuid(), wbs, null, null));
        Assert.Equal("Save WBS - should not pass through here", e.Message);
    }
}
