/*
 * Holds one catalogue entry read from a .dsn file, tests it against SQL Server and renders the
 * outcome as a CatalogueRecord XML element. InitialiseFromDSN fills the connection fields.
 * ValidateRecord opens a SqlConnection from those fields and, for non-master records, captures the
 * first row of each validation result set. ExtractXML serialises the index, status and captured
 * rows. RepairDSN rewrites the file's DRIVER, UID and PWD lines for a server major version, so a
 * later ValidateRecord uses the new login.
 */
using System;
using System.IO;
using System.Data;
using System.Security;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace VWDBDiagnostics
{
  class CatalogueRecord
  {
    //SQL Server ODBC driver names, by server major version from 8 (SQL Server 2000) on
    private static string[] SQLServerDrivers = {"SQL Server", "SQL Native Client", "SQL Server Native Client 10.0", "SQL Server Native Client 11.0"};

    private int m_Index;                                     //UID in the report, 0 until pre-processing accepts the record
    /// <summary>
    /// Master records skip the driver check and the validation query; only opening the connection
    /// is tested.
    /// </summary>
    private bool m_Master;
    private string m_CatalogueName = "";
    private string m_Driver = "";
    private string m_Server = "";
    private string m_UserID = "";
    private string m_UserPassword = "";
    private string m_Database = "";
    private string m_DBQ = "";
    private string m_DSNLocation = "";
    private string m_Status = "";
    private bool m_ValidationResult;
    /// <summary>
    /// Counts every ValidateRecord call, including early returns, and is reported as
    /// ValidationPass.
    /// </summary>
    private int m_ValidationPass;
    private string m_ResultsetXML = "";                      //First row of each validation result set

    public void SetIndex(int Index) {m_Index = Index;}
    public void SetMaster(bool Master) {m_Master = Master;}
    public void SetCatalogueName(string CatalogueName) {m_CatalogueName = CatalogueName;}
    public string GetDriver() {return m_Driver;}
    public string GetServer() {return m_Server;}
    public void SetServer(string Server) {m_Server = Server;}
    public string GetUserID() {return m_UserID;}
    public void SetUserID(string UserID) {m_UserID = UserID;}
    public string GetUserPassword() {return m_UserPassword;}
    public void SetUserPassword(string UserPassword) {m_UserPassword = UserPassword;}
    public void SetDatabase(string Database) {m_Database = Database;}
    public string GetDBQ() {return m_DBQ;}
    public string GetDSNLocation() {return m_DSNLocation;}
    public void SetStatus(string Status) {m_Status = Status;}
    public bool GetValidationResult() {return m_ValidationResult;}

    public void InitialiseFromDSN(FileInfo file) {
      // A missing key leaves its field as "" because RetrieveFieldFromBuffer returns "" and the
      // first matching line wins.
      string[] buffer = File.ReadAllLines(file.FullName);
      m_DSNLocation = file.FullName;
      m_Driver = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "DRIVER");
      m_Server = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "SERVER");
      m_UserID = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "UID");
      m_UserPassword = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "PWD");
      m_Database = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "DATABASE");
      m_DBQ = DatabaseWorkspace.RetrieveFieldFromBuffer(buffer, "DBQ");
    }//end InitialiseFromDSN

    /// <summary>
    /// Uses SQL Server authentication with the stored user and password, and the DRIVER value plays
    /// no part. The caller must dispose the open connection.
    /// </summary>
    private SqlConnection OpenConnection() {
      SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
      builder.DataSource = m_Server;
      builder.InitialCatalog = m_Database;
      builder.UserID = m_UserID;
      builder.Password = m_UserPassword;
      SqlConnection conn = new SqlConnection(builder.ConnectionString);
      conn.Open();
      return conn;
    }//end OpenConnection

    public void ValidateRecord() {
      // The result and captured rows are reset first, so a failed pass never reports success or
      // rows from an earlier pass.
      m_ValidationPass++;
      m_ValidationResult = false;
      m_ResultsetXML = "";

      //A record that pre-processing did not accept keeps its status
      if (m_Index == 0) {return;}
      // The driver must match a table name exactly and case-sensitively, so an empty driver also
      // fails here.
      if (!m_Master && Array.IndexOf(SQLServerDrivers, m_Driver) < 0) {
        m_Status = Resource1.IDS_ERROR_INVALIDDRIVER;
        return;
      }

      try {
        using (SqlConnection conn = OpenConnection()) {
          if (!m_Master) {
            using (SqlDataReader reader = new SqlCommand(Resource1.IDS_SQLSTRING_VALIDATE, conn).ExecuteReader()) {
              int rs = 0;
              do {
                string columns = "";
                // An empty result set leaves columns empty but still produces a Resultset element.
                if (reader.Read()) {
                  DataTable schema = reader.GetSchemaTable();
                  for (int i = 0; i < reader.FieldCount; i++) {
                    columns += "<Column ColNum=\"" + (i + 1) + "\" SQLName=\"" + SecurityElement.Escape(reader.GetName(i)) +
                               "\" SQLDataTypeID=\"" + schema.Rows[i]["ProviderType"] + "\" SQLType=\"" + reader.GetDataTypeName(i) +
                               "\" SQLLength=\"" + schema.Rows[i]["ColumnSize"] + "\" Value=\"" + SecurityElement.Escape(reader[i].ToString()) + "\" />";
                  }
                }
                rs++;
                // This second Read moves past the first row, so MoreResults is 1 only when the set
                // has at least two rows. For example, three rows give MoreResults="1", with only
                // row one in the XML.
                m_ResultsetXML += "<Resultset RSNum=\"" + rs + "\" MoreResults=\"" + (reader.Read() ? 1 : 0) + "\">" + columns + "</Resultset>";
              } while (reader.NextResult());
            }
          }
        }
        m_Status = "";
        m_ValidationResult = true;
      }
      catch (SqlException e) {
        m_Status = e.Message;
      }
    }//end ValidateRecord

    public string ExtractXML() {
      // The Status attribute is left out when status is empty, as after a successful pass.
      string sStatus = m_Status != "" ? " Status=\"" + SecurityElement.Escape(m_Status) + "\"" : "";
      return "<CatalogueRecord UID=\"" + m_Index + "\" CatalogueName=\"" + SecurityElement.Escape(m_CatalogueName) +
             "\" ValidationResult=\"" + (m_ValidationResult ? 1 : 0) + "\" ValidationPass=\"" + m_ValidationPass +
             "\" DSNLocation=\"" + SecurityElement.Escape(m_DSNLocation) + "\"" + sStatus + ">" + m_ResultsetXML + "</CatalogueRecord>";
    }//end ExtractXML

    public void ExecuteSQLCommand_NoResult(string sql) {
      using (SqlConnection conn = OpenConnection()) {
        new SqlCommand(sql, conn).ExecuteNonQuery();
      }
    }//end ExecuteSQLCommand_NoResult

    //Rewrite the dsn file with the driver and vwuser login of the server version, keeping its other settings
    public void RepairDSN(int MajorVer) {
      // Clamped to the table: 7 gives index 0, 9 gives 1 and 14 gives 3.
      m_Driver = SQLServerDrivers[Math.Max(0, Math.Min(MajorVer - 8, SQLServerDrivers.Length - 1))];
      m_UserID = "vwuser";
      if (MajorVer == 8) {m_UserPassword = "<VWUSER_PASSWORD_V8>";} else {m_UserPassword = "<VWUSER_PASSWORD>";}

      List<string> buffer = new List<string>(File.ReadAllLines(m_DSNLocation));
      // Matches the text before the first '=', trimmed and upper-cased, so lowercase or spaced
      // keys are removed too.
      buffer.RemoveAll(delegate(string line) {
        string key = line.Split('=')[0].Trim().ToUpper();
        return key == "DRIVER" || key == "UID" || key == "PWD";
      });
      // The new lines go right after [ODBC], and the other lines keep their order. With no such
      // line, FindIndex gives -1 and the lines go to the top.
      buffer.InsertRange(buffer.FindIndex(delegate(string line) {return line.Trim() == "[ODBC]";}) + 1,
                         new string[] {"DRIVER=" + m_Driver, "UID=" + m_UserID, "PWD=" + m_UserPassword});
      File.WriteAllLines(m_DSNLocation, buffer.ToArray());
    }//end RepairDSN
  }//end class CatalogueRecord
}//end namespace VWDBDiagnostics
