/*
 * Opens the library datastore on SQL Server on first access. When the alcLIBMeasurements table is
 * absent, it runs DBScript and then LoadDefaultData.
 */
using ILVSLib;
using ILStandardLIB;
using ILVSLib.Datastores;
using HostServices;
using exnServerHost;
using System.Data.SqlClient;
using System.Data.Common;

namespace cyvaTec
{
    public class prjvLibHostServices : exnServerLibHostServices
    {
        public prjvLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.SQLSERVER);
                    PrepareLibFile();
                }
                return m_Datastore;
            }
        }

        private void PrepareLibFile()
        {
            // A database that already has alcLIBMeasurements gets neither the script nor the
            // default data again.
            if (m_Datastore.TableExists("alcLIBMeasurements"))
            {
                return;
            }

            m_Datastore.ExecMultipleScripts(DBScript, null);
            LoadDefaultData(null);
        }
    }
}
