/*
 * Links the projects host to budget data. A ';'-separated BudgetCode flag picks the budget.
 * InitProject finds or creates the alcPMProjects row whose ProjCode equals that code, then
 * UpdateWPsTable builds alcPMWPsInterfaceToPrjv rows that give each budget cost code a WPGID, a
 * parent and a position. The Load methods join BudgetRecords with that interface table, optionally
 * narrowed by a CostCode flag, and attach measurements from alcPMMeasurementWPs. ProjGID is shared
 * state used by every query, so a project must be set before loading.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Datastores;
using HostServices;
using exnServerHost;
using System.Resources;


namespace cyvaTec
{
    public class prjvProjectsHostServices : exnServerProjectsHostServices
    {
        protected override ApplicationMode AppMode { get { return ApplicationMode.PRVJ_PlugIn; } }
        public prjvProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) {}

        public override bool InitializeProjectsDatabase(Datastore dstr)
        {
            // The existence check uses the passed dstr, while the script runs through this
            // object's Datastore property and ClearSchemaTables runs on m_Datastore.
            if (dstr.TableExists("alcDBStatus"))
            {
                return true;
            }

            Datastore.ExecMultipleScripts(DBScript, null);
            m_Datastore.ClearSchemaTables();

            DBCreated(dstr);
            return true;
        }

        #region Tools
        /// <summary>
        /// A new ResourceManager is built on every access.
        /// </summary>
        ResourceManager RsrcManager { get { return new ResourceManager("cyvaTec.prjvResources", System.Reflection.Assembly.GetExecutingAssembly()); } }
        protected override string DBScript
        {
            // Appends the projects script from the assembly resources to the base script,
            // separated by CRLF.
            get { return base.DBScript + "\r\n" +  (string)RsrcManager.GetObject(HostServices.ProjectsService.ProjectsDB); }
        }

        static string SqlText(object value)
        {
            // Doubles single quotes so the value can sit inside a '...' SQL literal; null becomes
            // an empty string. For example, O'Hara becomes O''Hara.
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
        
        #endregion

        /// <summary>
        /// An empty override, so this update step does no work here.
        /// </summary>
        protected override void dbUpdateV2_00_01()
        {
            
        }

        /// <summary>
        /// An empty override, so this update step does no work here.
        /// </summary>
        protected override void dbUpdateV2_01_02()
        {
            
        }

        string BudgetCode
        {
            get
            {
                // The code is read fresh on every access. An empty token stops the operation
                // through ilLIB.ThrowExceptionSNH.
                string ret = ilLIB.ReadToken("BudgetCode", dsSpec.ServiceSpecificFlags, ";");
                if (ret == string.Empty)
                {
                    ilLIB.ThrowExceptionSNH("BudgetCode not given");
                }
                return ret;
            }
        }
        public override bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn)
        {
            SetProjGID(projGID);

            // Creates the tree root node for the project: type A001, parent is the empty Guid, the
            // node is its own tree root, at position 1.
            string cmd1 =
                "Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) " +
                "Values ('{0}','A001','{1}','{2}',1,1)";

            cmd1 = string.Format(cmd1, this.ProjGID, Guid.Empty.ToString(), this.ProjGID);

            // The already formatted first insert is embedded in the second format string. This
            // works because its GUID text contains no braces. ProjCode is the BudgetCode flag
            // value, which is the key InitProject looks projects up by.
            string cmd2 = cmd1 + " GO\n" + "Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjType) Values ('{0}','{1}','{2}',0)";
            cmd2 = string.Format(cmd2, ProjGID, SqlText(BudgetCode), SqlText(title));
            Datastore.ExecMultipleScripts(cmd2, txn);

            // Runs after both inserts, inside the same txn.
            AddFirstFolder(txn); 

            return true;
        }

        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            // The budget code is read once, so a missing flag throws before any database work.
            string budgetCode = BudgetCode;

            DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.Projects.ToString(), string.Format("Select * From alcPMProjects Where ProjCode = '{0}'", SqlText(budgetCode)));

            if (dt.Rows.Count == 0)
            {
                // No project has this budget code yet, so one is created with a new Guid, using
                // the code as its title.
                SetupNewProject(Guid.NewGuid(), "", budgetCode, budgetCode, null);
            }
            else
            {
                SetProjGID(new Guid(dt.Rows[0]["ProjGID"].ToString()));
            }

            ilWaitMessageFrm waitMessage = new ilWaitMessageFrm();

            try
            {
                waitMessage.ShowWait("", "");
                // The wait form stays open only while the WP table is synchronised; finally closes
                // it even if the update throws.
                UpdateWPsTable(operationId);
            }
            finally
            {
                waitMessage.CloseWait();
            }

            // ProjGID holds the Guid as text here, so it is parsed back into a Guid.
            return new Guid(ProjGID);
        }

        public override void UpdateWPsTable(Guid operationId)
        {
            string budgetCode = BudgetCode;

            DataTable budgetDT = Datastore.CreateAndLoadDatatable("BudgetRecords",
                string.Format("Select CostCode, LevelNo From BudgetRecords Where BudgetCode = '{0}'", SqlText(budgetCode)));

            DataTable wpsDT = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToPrjv",
                string.Format("Select * From alcPMWPsInterfaceToPrjv Where (prjvBudgetCode = '{0}')", SqlText(budgetCode)));

            // The quick exit compares row counts only. All budget records are counted, including
            // LevelNo 0 and 1, even though those never get interface rows.
            if (budgetDT.Rows.Count == wpsDT.Rows.Count)
            {
                return;
            }

            // Sorting by CostCode puts each parent code before its children ('01', '01.01',
            // '01.02', '02'), which the per-level arrays depend on.
            DataRow[] budgetRows = budgetDT.Select("", "CostCode Asc");

            int maxLevels = 20;
            // Entry i holds the current WPGID and sibling count for depth i. LevelNo must
            // therefore lie between 2 and 21.
            Guid[] levelsGuids = new Guid[maxLevels];
            int[] levelsObjPos = new int[maxLevels];
            int newRows = 0;

            foreach (DataRow budgetRow in budgetRows)
            {
                string costCode = budgetRow["CostCode"].ToString();

                int levelNo = Convert.ToInt32(budgetRow["LevelNo"]);
                // LevelNo 0 and 1 get no interface row. LevelNo 2 becomes depth 0, directly under
                // the project.
                if (levelNo == 0 || levelNo == 1)
                {
                    continue;
                }

                int level = levelNo - 2;

                // Clears all deeper levels so the positions of a new parent's children restart at
                // 1. Example: after '01', '01.01' and '01.02', code '02' gets ObjPos 2 at depth 0,
                // and its first child gets ObjPos 1 again.
                for (int i = level + 1; i < maxLevels; i++)
                {
                    levelsGuids[i] = Guid.Empty;
                    levelsObjPos[i] = 0;
                }

                DataRow[] wpsRows = wpsDT.Select(String.Format("prjvCostCode = '{0}'", SqlText(costCode)));

                // Existing rows are counted as well, so new siblings are positioned after them.
                levelsObjPos[level]++;

                if (wpsRows.Length == 0)
                {
                    levelsGuids[level] = Guid.NewGuid();
                    newRows++;

                    DataRow newRow = wpsDT.NewRow();
                    newRow["WPGID"] = levelsGuids[level];
                    newRow["prjvBudgetCode"] = budgetCode;
                    newRow["prjvCostCode"] = costCode;

                    if (level == 0)
                    {
                        newRow["ObjParentGID"] = ProjGID;
                    }
                    else
                    {
                        // The parent is the most recent code at the depth above, which the sort
                        // guarantees is this code's ancestor.
                        newRow["ObjParentGID"] = levelsGuids[level - 1];
                    }

                    newRow["ObjPos"] = levelsObjPos[level];

                    // Codes that have children in the budget become A002; codes with none become
                    // A003.
                    DataRow[] childRows = budgetDT.Select(String.Format("CostCode Like '{0}.%'", SqlText(costCode)));

                    if (childRows.Length == 0)
                    {
                        newRow["ObjType"] = "A003";
                    }
                    else
                    {
                        newRow["ObjType"] = "A002";
                    }

                    wpsDT.Rows.Add(newRow);
                }
                else
                {
                    // Reuses the existing WPGID so that new children link to it.
                    levelsGuids[level] = new Guid(wpsRows[0]["WPGID"].ToString());
                }
            }

            if (newRows > 0)
            {
                // Only new rows are written, keyed on WPGID, and only when at least one was added.
                Datastore.UpdateDB(wpsDT, "alcPMWPsInterfaceToPrjv",
                    Datastore.GetCommands(wpsDT, "alcPMWPsInterfaceToPrjv", "WPGID", "", ""), null, null, null);
            }
        }

        #region LoadWBSMeasurementsTree
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
        {
            string cmd;
            DataTable retDT;
            string costCodeFilter = "";
            string wpGIDFilter = "";


            // With a CostCode flag, both filters match the code returned by StrUpToToken and every
            // code beneath it ('{0}.%').
            string costCode = ilLIB.ReadToken("CostCode", dsSpec.ServiceSpecificFlags, ";");
            if (!string.IsNullOrEmpty(costCode))
            {
                string costCodeParent = ilStandardLIB.StrUpToToken(ref costCode, ".");
                costCodeFilter = String.Format(
                    "Select prjvCostCode From alcPMWPsInterfaceToPrjv Where (prjvCostCode = '{0}') Or (prjvCostCode Like '{0}.%')", SqlText(costCodeParent));

                wpGIDFilter = String.Format(
                "Select WPGID From alcPMWPsInterfaceToPrjv Where (prjvCostCode = '{0}') Or (prjvCostCode Like '{0}.%')", SqlText(costCodeParent));
            }

            if (prms != null)
            {
                // With prms, returns only the measurement whose MSRMNTGID is prms. Its ObjPos is
                // the m_MsrmntNoBase value and its WP fields are empty or null.
                cmd =
                    "Select NEWID() as WPGID, " +
                    "cast(MSRMNTDescr as nvarchar(500)) as WPDescr, " +
                    "cast('' as nvarchar(10)) as WPUnit, cast('' as nvarchar(50)) as WPCode, " +
                    string.Format("cast (null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, {0} as ObjPos, Value as Qnt, ",
                    m_MsrmntNoBase) +
                    "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, " +
                    "alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                    "From alcPMMeasurementWPs " +
                    "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurementWPs.ProjGID = alcPMMeasurements.MSRMNTProjGID) " +
                    string.Format("Where (alcPMMeasurements.MSRMNTGID = '{0}') ", SqlText(prms)) +
                    string.Format(" and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID) +
                    (wpGIDFilter == "" ? "" : String.Format(" and (alcPMMeasurementWPs.WPGID In ({0})) ", wpGIDFilter));

            }
            else
            {

                // Without prms, the first half of the UNION ALL lists WP rows, each with Qnt as
                // the sum of its measurement values in this project. Constant values fill the
                // measurement columns so both halves share one column layout. The second half adds
                // each measurement of MSRMNTOwnerGID as a '00MM' child of its WPGID.
                cmd =
                    "WITH WBSMeasurementsTree (WPGID,WPDescr,WPUnit,WPCode,WPPrice,ObjParentGID,ObjType,ObjPos,Qnt,MSRMNTGID,SheetGID,MSRMNTMCGID,MSRMNTOwnerGID,MSRMNTColor,MeasurementVisible,MSRMNTType,MSRMNTLabel) " +
                    "AS ( Select WPGID,CostDescription as WPDescr, ItemUnitCode as WPUnit, CostCode as WPCode, cast (0.0 as float) as WPPrice,ObjParentGID,ObjType,ObjPos, " +
                    string.Format("(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Where (alcPMMeasurementWPs.WPGID = alcPMWPsInterfaceToPrjv.WPGID) {0}) as Qnt, ", string.Format("and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID)) +
                "cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), 0, 0, 0, '' " +
                "From BudgetRecords " +
                string.Format("Inner Join  alcPMWPsInterfaceToPrjv On (BudgetRecords.CostCode = alcPMWPsInterfaceToPrjv.prjvCostCode) and (BudgetRecords.BudgetCode = '{0}') and (alcPMWPsInterfaceToPrjv.prjvBudgetCode = '{0}') ", SqlText(BudgetCode)) +
                (costCodeFilter == "" ? "" : String.Format("Where (CostCode In ({0})) ", costCodeFilter)) +
                "UNION ALL " +
                "Select NEWID(), " +
                "cast(MSRMNTDescr as nvarchar(500)), alcPMMeasurements.MSRMNTUnit, cast('' as nvarchar(50)), null, alcPMMeasurementWPs.WPGID, '00MM',0, Value, " +
                    "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                    "From alcPMMeasurementWPs " +
                    string.Format("Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') ", ProjGID) +
                    string.Format("Where (alcPMMeasurements.MSRMNTOwnerGID = '{0}') ", MSRMNTOwnerGID) +
                    string.Format("and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID) +
                (wpGIDFilter == "" ? "" : String.Format(" and (alcPMMeasurementWPs.WPGID In ({0})) ", wpGIDFilter)) +
                ") select * from WBSMeasurementsTree";

            }

            retDT = Datastore.CreateAndLoadDatatable(DataItem.WBSMeasurementsTree.ToString(), cmd, txn);

            // Passes the columns MeasurementVisible, Qnt and WPDescr, as a ';'-separated list, to
            // ilLIB.SetColumnsToEditable.
            ilLIB.SetColumnsToEditable(retDT, "MeasurementVisible;Qnt;WPDescr");
            return retDT;
        }
        #endregion

        #region LoadWBS
        public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            string cmd;
            DataTable retDT;
            string filter = "";

            WBSLoadParams WBSprms = prms as WBSLoadParams;
            if (WBSprms != null)
            {
                // Only a WBSLoadParams narrows the result to one WPGID. Any other prms returns the
                // whole budget.
                filter = String.Format(" and (WPGID = {0}) ", GuidToStr(WBSprms.WPId));
            }

            // WPPrice is always 0.0, and WPProjGID is the current ProjGID written as a literal.
            cmd =
                "Select WPGID," +
                string.Format("'{0}' WPProjGID, ", ProjGID) +
                "CostDescription as WPDescr, ItemUnitCode as WPUnit, cast (0.0 as float) as WPPrice, ObjParentGID, ObjType, ObjPos " +
                ", CostCode as WPCode " +
                "From BudgetRecords " +
                string.Format("Inner Join  alcPMWPsInterfaceToPrjv On (BudgetRecords.CostCode = alcPMWPsInterfaceToPrjv.prjvCostCode) and (BudgetRecords.BudgetCode = '{0}') and (alcPMWPsInterfaceToPrjv.prjvBudgetCode = '{0}') ", SqlText(BudgetCode)) +
                string.Format("Where (BudgetRecords.BudgetCode = '{0}') and (alcPMWPsInterfaceToPrjv.prjvBudgetCode = '{0}') {1}", SqlText(BudgetCode), filter);

            retDT = Datastore.CreateAndLoadDatatable(DataItem.prvjWBSPrjv.ToString(), cmd, txn);

            return retDT;
        }

        public override DataTable LoadWBSSubset(Guid operationId, object prms, object txn = null)
        {
            string cmd;
            DataTable retDT;
            string filter = "";


            string costCode = ilLIB.ReadToken("CostCode", dsSpec.ServiceSpecificFlags, ";");
            if (!string.IsNullOrEmpty(costCode))
            {
                // Same code filter as LoadWBSMeasurementsTree: the code returned by StrUpToToken
                // plus all codes under it.
                string costCodeParent = ilStandardLIB.StrUpToToken(ref costCode, ".");
                filter = String.Format(
                    "Select prjvCostCode From alcPMWPsInterfaceToPrjv Where (prjvCostCode = '{0}') Or (prjvCostCode Like '{0}.%')", SqlText(costCodeParent));
            }

            
            cmd =
                "Select WPGID," +
                string.Format("'{0}' WPProjGID, ", ProjGID) +
                "CostDescription as WPDescr, ItemUnitCode as WPUnit, cast (0.0 as float) as WPPrice, ObjParentGID, ObjType, ObjPos " +
                ", CostCode as WPCode " +
                "From BudgetRecords " +
                string.Format("Inner Join  alcPMWPsInterfaceToPrjv On (BudgetRecords.CostCode = alcPMWPsInterfaceToPrjv.prjvCostCode) and (BudgetRecords.BudgetCode = '{0}') and (alcPMWPsInterfaceToPrjv.prjvBudgetCode = '{0}') ", SqlText(BudgetCode)) +
                (filter == "" ? "" : String.Format("Where (CostCode In ({0})) ", filter));

            retDT = Datastore.CreateAndLoadDatatable(DataItem.prvjWBSPrjv.ToString(), cmd, txn);
            // The table is loaded under the prvjWBSPrjv name and then renamed to WBSprjv.
            retDT.TableName = DataItem.WBSprjv.ToString();
            return retDT;
        }

        public override void SaveWBS(Guid operationId, DataTable dt, object prms, object txn)
        {
            // The WBS comes from the budget through UpdateWPsTable, so a table with pending
            // changes raises an error instead of being saved.
            if (dt.GetChanges() != null)
            {
                ilLIB.ThrowExceptionSNH("Save WBS - should not pass through here");
            }
        }

        #endregion

        /// <summary>
        /// An empty override, so no row handling happens when measurement WP rows are updated.
        /// </summary>
        protected override void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn)
        {
        }
    }
}
