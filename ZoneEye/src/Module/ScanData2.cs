/*
 * Loads three tables in one batched query when constructed: FolderTable into ProtectTable,
 * FileTable into FileTable, and the FilePath column of ExCludePath into ExFilePathList as strings,
 * leaving a snapshot once the connection closes.
 */
using System.Collections;
using System.Data;
using Microsoft.Data.SqlClient;
using EvnoRio;

namespace ZoneEye.Module
{
    class ScanData2
    {
        public DataTable ProtectTable;
        public DataTable FileTable;
        public ArrayList ExFilePathList;
        private string LastMatchTime
        {
            get { return lastMatchTime; }
            set
            {
                if (value != null && value.Length > 0)
                {
                    value = "10";
                }
                lastMatchTime = value;
            }
        }
        private string lastMatchTime = "";
        public ScanData2()
        {
            using (SqlConnection conn = new SqlConnection(Utility.ConnString))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // The order of the three SELECTs must match the reads below, since each
                // DataTable.Load consumes the current result set and moves the reader on to the
                // next.
                cmd.CommandText = "SELECT * FROM FolderTable;SELECT * FROM FileTable;SELECT * FROM ExCludePath";
                using (SqlDataReader reader = cmd.ExecuteReader()) {
                    ProtectTable = new DataTable();
                    ProtectTable.Load(reader);
                    FileTable = new DataTable();
                    FileTable.Load(reader);
                
                    ExFilePathList = new ArrayList();
                    // After the two loads the reader sits on the third result set, so this loop
                    // reads the excluded paths.
                    while (reader.Read())
                    {
                        ExFilePathList.Add(reader["FilePath"].ToString());
                    }
                }
            }
        }

    }
}
