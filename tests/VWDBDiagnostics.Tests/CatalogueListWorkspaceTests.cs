/*
 * Integration tests that build catalogue folders, each holding a cat.dsn and usually a units.ini,
 * under a fresh temp directory. They run CatalogueListWorkspace over these folders in diagnose
 * (mode 0) or repair (mode 1) and check the parsed report XML and the rewritten files. They need
 * the SQL Server the DSNs point at and write access to its registry key. Each test instance gets
 * its own directory, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Xunit;
using Microsoft.Win32;

namespace VWDBDiagnostics.Tests
{
  //Runs against the SQL Server stand-in: stubs/sqlserver/run dotnet test ...
  public class CatalogueListWorkspaceTests : IDisposable
  {
    private string m_CatDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose() {Directory.Delete(m_CatDir, true);}

    /// <summary>
    /// omit drops the line whose key it names; with "" no line starts with "=", so all five
    /// settings stay.
    /// </summary>
    private static string Dsn(string omit, string driver = "SQL Server", string password = "<VWUSER_PASSWORD>") {
      string dsn = "[ODBC]\n";
      foreach (string line in new string[] {"DRIVER=" + driver, "UID=vwuser", "PWD=" + password, "DATABASE=Company1", "SERVER=localhost\\VWMSDESERVER"}) {
        if (!line.StartsWith(omit + "=")) {dsn += line + "\n";}
      }
      return dsn;
    }

    //Writes folder/cat.dsn, and units.ini beside it when given; returns the dsn's path
    private string WriteCatalogue(string folder, string dsn, string units = "[Units]\nCompany=Co\n") {
      string dir = Path.Combine(m_CatDir, folder);
      Directory.CreateDirectory(dir);
      // Passing null skips units.ini, for the missing-ini case.
      if (units != null) {File.WriteAllText(Path.Combine(dir, "units.ini"), units);}
      File.WriteAllText(Path.Combine(dir, "cat.dsn"), dsn);
      return Path.Combine(dir, "cat.dsn");
    }

    private static BackgroundWorker NewWorker() {
      BackgroundWorker worker = new BackgroundWorker();
      worker.WorkerReportsProgress = true;
      worker.WorkerSupportsCancellation = true;
      return worker;
    }

    private XElement Run(int mode, BackgroundWorker worker) {
      CatalogueListWorkspace workspace = new CatalogueListWorkspace();
      workspace.InitialiseWorkspace(m_CatDir, mode);
      workspace.ProcessDiagnosticsAndRepairs(worker);
      // A cancelled run yields a null report, which comes back as null rather than causing a parse
      // error.
      return workspace.GetReportXML() == null ? null : XElement.Parse(workspace.GetReportXML());
    }

    private static XElement Record(XElement report, string dsn) {
      // Single fails the test if the DSN path matches no record or several.
      return report.Elements("CatalogueRecord").Single(r => (string)r.Attribute("DSNLocation") == dsn);
    }

    [Fact]
    public void DiagnoseValidatesMasterAndCatalogues() {
      string dsn = WriteCatalogue("good", Dsn(""), "[Units]\ncompany = Co One\n");
      XElement report = Run(0, NewWorker());

      XElement master = report.Elements("CatalogueRecord").First();
      Assert.Equal("Master", (string)master.Attribute("CatalogueName"));
      Assert.Equal("1", (string)master.Attribute("ValidationResult"));
      XElement record = Record(report, dsn);
      Assert.Equal("Co One", (string)record.Attribute("CatalogueName"));
      Assert.Equal("1", (string)record.Attribute("ValidationResult"));
      // These are the values of the first row of each validation result set, in column order.
      Assert.Equal(new string[] {"Example Company", "Y", "Y"}, record.Descendants("Column").Select(c => (string)c.Attribute("Value")));
    }

    [Fact]
    public void RepairMendsAWrongPassword() {
      string dsn = WriteCatalogue("badpw", Dsn("", "SQL Server", "wrong") + "APP=Catalogue\n");
      XElement before = Record(Run(0, NewWorker()), dsn);
      Assert.Equal("0", (string)before.Attribute("ValidationResult"));
      Assert.Contains("Login failed", (string)before.Attribute("Status"));

      //Without the instance's registry key the run goes on and leaves the DSN as it is
      string keyName = "Software\\Microsoft\\Microsoft SQL Server\\VWMSDESERVER\\MSSQLServer\\CurrentVersion";
      // Saved first so the finally block can recreate the key with the same value whatever the
      // asserts do.
      object version = Registry.LocalMachine.OpenSubKey(keyName).GetValue("CurrentVersion");
      Registry.LocalMachine.DeleteSubKeyTree(keyName);
      try {
        Assert.Equal("0", (string)Record(Run(1, NewWorker()), dsn).Attribute("ValidationResult"));
        Assert.Contains("PWD=wrong", File.ReadAllLines(dsn));
      }
      finally {
        Registry.LocalMachine.CreateSubKey(keyName).SetValue("CurrentVersion", version);
      }

      XElement after = Record(Run(1, NewWorker()), dsn);
      Assert.Equal("1", (string)after.Attribute("ValidationResult"));
      // Pass 2 shows the repair run validated the record again after rewriting its DSN.
      Assert.Equal("2", (string)after.Attribute("ValidationPass"));
      // DRIVER, UID and PWD now sit right after [ODBC], with SQL Native Client matching server
      // major version 9. DATABASE, SERVER and the extra APP line keep their order.
      Assert.Equal(new string[] {"[ODBC]", "DRIVER=SQL Native Client", "UID=vwuser", "PWD=<VWUSER_PASSWORD>", "DATABASE=Company1",
                                 "SERVER=localhost\\VWMSDESERVER", "APP=Catalogue"}, File.ReadAllLines(dsn));
    }

    [Fact]
    public void ProgressReportsStagesAndCancelStopsTheRun() {
      WriteCatalogue("one", Dsn(""));
      WriteCatalogue("two", Dsn(""));
      List<string> progress = new List<string>();
      BackgroundWorker worker = NewWorker();
      worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) {
        ProcessState state = (ProcessState)e.UserState;
        progress.Add(state.GetStageIndex() + "." + state.GetStageState() + " " + e.ProgressPercentage);
        // Cancels once a per-catalogue progress text, which ends in the dsn path, arrives.
        if (state.GetProgressText().EndsWith(".dsn")) {worker.CancelAsync();}
      };

      Assert.Null(Run(0, worker));
      // Distinct folds repeated reports: stage 0 starts and finishes, then stage 1 reaches 50%
      // before the cancelled run returns no report.
      Assert.Equal(new string[] {"0.1 0", "0.2 0", "1.1 0", "1.1 50"}, progress.Distinct());
    }

    [Fact]
    public void PreProcessingAndValidationFaultsFailTheirRecords() {
      Dictionary<string, string> expected = new Dictionary<string, string>();
      expected[WriteCatalogue("noserver", Dsn("SERVER"))] = Resource1.IDS_ERROR_MISSINGSERVERSETTING;
      expected[WriteCatalogue("nodriver", Dsn("DRIVER"))] = Resource1.IDS_ERROR_MISSINGDRIVERSETTING;
      expected[WriteCatalogue("nouid", Dsn("UID"))] = Resource1.IDS_ERROR_MISSINGUSERIDSETTING;
      expected[WriteCatalogue("nopwd", Dsn("PWD"))] = Resource1.IDS_ERROR_MISSINGPASSWORDSETTING;
      expected[WriteCatalogue("noini", Dsn(""), null)] = Resource1.IDS_ERROR_MISSINGINIFILE;
      expected[WriteCatalogue("nocompany", Dsn(""), "[Units]\n")] = Resource1.IDS_ERROR_MISSINGCOMPANYSETTING;
      expected[WriteCatalogue("oracle", Dsn("", "Oracle in OraClient11g_home1"))] = Resource1.IDS_ERROR_INVALIDDRIVER;
      // The dbq and &skipped folders are expected to add no record, so the count is the master
      // plus the seven faulty catalogues.
      WriteCatalogue("dbq", Dsn("SERVER") + "DBQ=C:\\Data\\cat.mdb\n");
      WriteCatalogue("&skipped", Dsn(""));

      XElement report = Run(0, NewWorker());
      Assert.Equal(expected.Count + 1, report.Elements("CatalogueRecord").Count());
      foreach (KeyValuePair<string, string> pair in expected) {
        XElement record = Record(report, pair.Key);
        // Each fault leaves its record unvalidated, with its own resource message as Status.
        Assert.Equal("0", (string)record.Attribute("ValidationResult"));
        Assert.Equal(pair.Value, (string)record.Attribute("Status"));
      }
    }
  }//end class CatalogueListWorkspaceTests
}//end namespace VWDBDiagnostics.Tests
