/*
 * Sets up the application-management host on SQL Server. The Datastore property opens the
 * connection on first use and runs DBScript once when the alcAMUsers table is missing. Initialize
 * writes fixed ilLIB.AppFlags values and then logs in automatically with the UserCode token from
 * the service flags.
 */
using System;
using System.Resources;
using System.Data.Common;
using System.Data.SqlClient;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Datastores;
using exnServerHost;

namespace cyvaTec
{
    public class prjvApplicationManagementHostServices : exnServerApplicationManagementHostServices
    {
        public prjvApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) {}

        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.SQLSERVER);
                    // alcAMUsers is the marker table: only a database that lacks it gets DBScript,
                    // followed by ClearSchemaTables once the new tables exist.
                    if (!m_Datastore.TableExists("alcAMUsers"))
                    {
                        m_Datastore.ExecMultipleScripts(DBScript, null);
                        m_Datastore.ClearSchemaTables();
                    }
                }
                return m_Datastore;
            }
        }
        public override void Initialize()
        {
            base.Initialize();
            // These assignments run after base.Initialize, so each of these flags ends with the
            // value written here. The user id is the empty Guid string.
            ilLIB.AppFlags.UserGID = Guid.Empty.ToString();
            ilLIB.AppFlags.IsStandAlone = false;
            ilLIB.AppFlags.DisableUserLogin = true;
            ilLIB.AppFlags.ShowServerName = false;

            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableNewProject = true;
            ilLIB.AppFlags.DisableUserIsAlive = false;

            ilLIB.AppFlags.ShowWPCode = false;
            ilLIB.AppFlags.ShowWPId = false;
            ilLIB.AppFlags.DisableUsersEdit = true;
            ilLIB.AppFlags.DisableExportProject = true;
            ilLIB.AppFlags.DisableImportProject = true;

            ilLIB.AppFlags.ShowAboutForm = false;
            ilLIB.AppFlags.AppTitleId = 1;

            // UserCode is read as a ';'-separated token from dsSpec.ServiceSpecificFlags. The
            // login runs last, after every flag is set.
            AutoUserLogIn(ilLIB.ReadToken("UserCode", dsSpec.ServiceSpecificFlags, ";"));
        }
    }
}
