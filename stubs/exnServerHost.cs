// Stand-in for the maker's exnServerHost framework (not to be had here): the three base classes of the host
// services, with only the members that src/Host calls or overrides, and the base tables that its SQL uses.
using System;
using System.Data;
using System.Data.Common;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;

namespace exnServerHost
{
    // what the three base classes share
    public abstract class exnServerHostServices
    {
        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;

        public exnServerHostServices(DatastoreSpec dsSpec) { this.dsSpec = dsSpec; }

        protected string ConStr { get { return dsSpec.ConnectionString; } }
        public abstract Datastore Datastore { get; }
        protected abstract string DBScript { get; }
    }

    public abstract class exnServerApplicationManagementHostServices : exnServerHostServices
    {
        public exnServerApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected override string DBScript
        {
            get { return "Create Table alcAMUsers (UserGID uniqueidentifier Primary Key, UserCode nvarchar(50));"; }
        }

        public virtual void Initialize() { }

        // users aren't edited in this mode: a user that is missing is added
        protected void AutoUserLogIn(string userCode)
        {
            if (userCode == string.Empty)
            {
                return;
            }
            string code = userCode.Replace("'", "''");
            DataTable dt = Datastore.CreateAndLoadDatatable("alcAMUsers", string.Format("Select UserGID From alcAMUsers Where UserCode = '{0}'", code));
            string userGID = dt.Rows.Count > 0 ? dt.Rows[0]["UserGID"].ToString() : Guid.NewGuid().ToString();
            if (dt.Rows.Count == 0)
            {
                Datastore.ExecMultipleScripts(string.Format("Insert Into alcAMUsers (UserGID, UserCode) Values ('{0}', '{1}')", userGID, code), null);
            }
            ilLIB.AppFlags.UserGID = userGID;
        }
    }

    public abstract class exnServerLibHostServices : exnServerHostServices
    {
        public exnServerLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected override string DBScript
        {
            get { return "Create Table alcLIBMeasurements (LIBMSRMNTType int Primary Key, LIBMSRMNTDescr nvarchar(100), LIBMSRMNTUnit nvarchar(10));"; }
        }

        protected void LoadDefaultData(object txn)
        {
            m_Datastore.ExecMultipleScripts("Insert Into alcLIBMeasurements (LIBMSRMNTType, LIBMSRMNTDescr, LIBMSRMNTUnit) " +
                "Values (1, 'Count', 'pcs'), (2, 'Length', 'm'), (3, 'Area', 'm2');", txn);
        }
    }

    public abstract class exnServerProjectsHostServices : exnServerHostServices
    {
        protected int m_MsrmntNoBase = 1000;
        string m_ProjGID;

        public exnServerProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected abstract ApplicationMode AppMode { get; }

        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.SQLSERVER);
                    InitializeProjectsDatabase(m_Datastore);
                }
                return m_Datastore;
            }
        }

        protected override string DBScript
        {
            get
            {
                return "Create Table alcDBStatus (DBGID uniqueidentifier Primary Key, AppMode int, DBCreated datetime);\r\nGO\r\n" +
                    "Create Table alcTMTrees (ObjGID uniqueidentifier Primary Key, ObjType nvarchar(4), ObjParentGID uniqueidentifier, " +
                    "ObjTreeRootGID uniqueidentifier, ObjPos int, ObjTreeModificationCntr int);\r\nGO\r\n" +
                    "Create Table alcPMProjects (ProjGID uniqueidentifier Primary Key, ProjCode nvarchar(50), ProjTitle nvarchar(200), ProjType int);\r\nGO\r\n" +
                    "Create Table alcPMMeasurements (MSRMNTGID uniqueidentifier Primary Key, MSRMNTProjGID uniqueidentifier, MSRMNTDescr nvarchar(500), " +
                    "MSRMNTUnit nvarchar(10), MSRMNTDRNGGID uniqueidentifier, MSRMNTMCGID uniqueidentifier, MSRMNTOwnerGID uniqueidentifier, " +
                    "MSRMNTColor int, MSRMNTType int, MSRMNTLabel nvarchar(50));\r\nGO\r\n" +
                    "Create Table alcPMMeasurementWPs (MSRMNTGID uniqueidentifier, ProjGID uniqueidentifier, WPGID uniqueidentifier, Value float);\r\nGO";
            }
        }

        public abstract bool InitializeProjectsDatabase(Datastore dstr);
        public abstract bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn);
        public abstract Guid InitProject(Guid operationId, Guid projGID);
        public abstract void UpdateWPsTable(Guid operationId);
        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadWBS(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadWBSSubset(Guid operationId, object prms, object txn = null);
        public abstract void SaveWBS(Guid operationId, DataTable dt, object prms, object txn);
        protected abstract void dbUpdateV2_00_01();
        protected abstract void dbUpdateV2_01_02();
        protected abstract void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn);

        protected void DBCreated(Datastore dstr)
        {
            dstr.ExecMultipleScripts(string.Format("Insert Into alcDBStatus (DBGID, AppMode, DBCreated) Values (NEWID(), {0}, CURRENT_TIMESTAMP)", (int)AppMode), null);
        }

        public string ProjGID { get { return m_ProjGID; } }
        protected void SetProjGID(Guid projGID) { m_ProjGID = projGID.ToString(); }

        // the measurements of the logged-in user
        protected string MSRMNTOwnerGID { get { return ilLIB.AppFlags.UserGID; } }

        protected static string GuidToStr(Guid guid) { return "'" + guid + "'"; }

        protected void AddFirstFolder(object txn)
        {
            Datastore.ExecMultipleScripts(string.Format("Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) " +
                "Values (NEWID(),'F001','{0}','{0}',1,1)", ProjGID), txn);
        }
    }
}
