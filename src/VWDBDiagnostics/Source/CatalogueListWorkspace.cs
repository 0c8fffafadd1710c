using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace VWDBDiagnostics
{
  /// <summary>
  /// Runs the catalogue scan on a BackgroundWorker thread. The stages are: find DSN files, build a
  /// CatalogueRecord per file plus a master record, validate, optionally repair and revalidate,
  /// then build the XML report. Every stage is skipped once cancellation is pending.
  /// </summary>
  class CatalogueListWorkspace : DatabaseWorkspace
  {
    //Interprocess delay
    private int INTERPROCESSDELAY = 250;

    //Progress Status variables
    private ProcessState m_ProcessState = new ProcessState();
    private string[] DiagnosticStages = {Resource1.IDS_PROGRESS_SUBDIRSCAN,
                                         Resource1.IDS_PROGRESS_PREPROCESS,
                                         Resource1.IDS_PROGRESS_VALIDATE,
                                         Resource1.IDS_PROGRESS_REPORT};
    private string[] RepairStages = { Resource1.IDS_PROGRESS_SUBDIRSCAN,
                                      Resource1.IDS_PROGRESS_PREPROCESS,
                                      Resource1.IDS_PROGRESS_VALIDATE,
                                      Resource1.IDS_PROGRESS_REPAIR,
                                      Resource1.IDS_PROGRESS_VALIDATE,
                                      Resource1.IDS_PROGRESS_REPORT};
   
    //Domain level variables
    public int m_mode;                                       //Mode of operation
    private List<CatalogueRecord> m_CatList =  new List<CatalogueRecord>(); //Catalogue List
    private ArrayList m_FoundFiles = new ArrayList();        //List of found files...

    //User level variables
    private BackgroundWorker m_BkWorker;                     //Pointer to the users background worker object
    private string m_XMLReport;                              //Validation Report
    private string m_CatDir;                                 //Root dir to start recursive scan

    //Public interface methods for UI access...
    public void InitialiseWorkspace(string CatDir, int mode) {
      m_mode = mode;
      m_CatDir = CatDir;
      m_CatList.Clear();
      m_FoundFiles.Clear();
    }

    public string[] GetDiagnosticStages() {return DiagnosticStages;}
    public string[] GetRepairStages() {return RepairStages;}

    //Pre-processing
    public void InitialiseCatalogueList(BackgroundWorker BkWorker, int NumFiles) {
      int i = 0;
      // Each file adds 100/NumFiles percent, floored. With 4 files the steps are 25, 50, 75 and
      // 100. With 0 files j is 0 and the loop body never runs.
      decimal j = NumFiles > 0 ? 100m / NumFiles : 0;
      m_CatList.Clear();

      //Add a master catalogue to the list
      AddMasterCatalogue(m_CatList);

      foreach (FileInfo file in m_FoundFiles) {
        i++;
        if (m_BkWorker.CancellationPending == false) {
          m_ProcessState.SetProgressPercentComplete(Decimal.ToInt32(Decimal.Floor(i * j)));
          m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_PREPROCESSING + file.FullName);
          // ReportProgress throws InvalidOperationException unless the worker has
          // WorkerReportsProgress set. The same m_ProcessState instance is passed on every report.
          m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
          PreProcessFile(m_CatList, file);
          // Adds a quarter second per file, here and again in each validation pass.
          Thread.Sleep(INTERPROCESSDELAY);         
        }//endif - workder not cancelled
      }//next file
    }//end InitialiseCatalogueList

    //Diagnostic and Repair Runner
    public void ProcessDiagnosticsAndRepairs(BackgroundWorker BkWorker) {
      m_BkWorker = BkWorker;

      //Stage 1 - sub-directory scanning...
      m_ProcessState.SetStageIndex(0,1);
      m_ProcessState.SetProgressPercentComplete(0);
      m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_SUBDIRSCANNING);
      m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
      Thread.Sleep(INTERPROCESSDELAY);

      //Process the root directories...
      if (m_BkWorker.CancellationPending == false) {GetFiles("*.dsn", m_CatDir);}; //8.2 is *.dsn, 7,7 is *.res

      //Stage 1 - Sub-Directory Scanning Completed...
      if (m_BkWorker.CancellationPending == false) {
        m_ProcessState.SetStageIndex(0,2);
        m_ProcessState.SetProgressText("");
        m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
        Thread.Sleep(INTERPROCESSDELAY);

        //Stage 2 - Pre-Processing...
        m_ProcessState.SetStageIndex(1,1);
        m_ProcessState.SetProgressPercentComplete(0);
        m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_PREPROCESSING);
        m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
        Thread.Sleep(INTERPROCESSDELAY);

        //Pre-process the files which were found...
        if (m_BkWorker.CancellationPending == false) {
          if (m_BkWorker.CancellationPending == false) {
            //Go ahead and initialise the catalogue list
            InitialiseCatalogueList(m_BkWorker, m_FoundFiles.Count);

            if (m_BkWorker.CancellationPending == false){

              //Stage 2 - Pre-Processing Completed...
              m_ProcessState.SetStageIndex(1,2);
              m_ProcessState.SetProgressText("");
              m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
              Thread.Sleep(INTERPROCESSDELAY);

              //Stage 3 - Validation...
              m_ProcessState.SetStageIndex(2,1);
              m_ProcessState.SetProgressPercentComplete(0);
              m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_VALIDATING);
              m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
              Thread.Sleep(INTERPROCESSDELAY);
              
              //Validate the given catalogue files...
              if (m_BkWorker.CancellationPending == false) {
                ValidateCatalogueList(m_CatList);
              };

              //Stage 3 - Validation Completed...
              if (m_BkWorker.CancellationPending == false) {
                m_ProcessState.SetStageIndex(2,2);
                m_ProcessState.SetProgressText("");
                m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                Thread.Sleep(INTERPROCESSDELAY);

                //Stage 4 - Repair - optional (if m_mode = REPAIR_MODE)
                int j=2;
                if (m_mode == 1) {
                  j++;
                  m_ProcessState.SetStageIndex(j,1);
                  m_ProcessState.SetProgressPercentComplete(0);
                  m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_REPAIRING);
                  m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                  Thread.Sleep(INTERPROCESSDELAY);

                  //Repair...
                  if (m_BkWorker.CancellationPending == false) {
                    RepairCatalogueList(m_CatList);
                    
                    //Stage 4 - Repair Completed...
                    if (m_BkWorker.CancellationPending == false) {
                      // Builds a report straight after repair. The report stage below rebuilds it
                      // after revalidation, and that second one is what GetReportXML returns.
                      m_XMLReport = GenerateCatalogueListReportXML(m_CatList);
                      m_ProcessState.SetStageIndex(j,2);
                      m_ProcessState.SetProgressPercentComplete(100);
                      m_ProcessState.SetProgressText("");
                      m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                      Thread.Sleep(INTERPROCESSDELAY);

                      //Stage 5 - Validation...
                      j++;
                      m_ProcessState.SetStageIndex(j,1);
                      m_ProcessState.SetProgressPercentComplete(0);
                      m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_VALIDATING);
                      m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                      Thread.Sleep(INTERPROCESSDELAY);

                      //Validate the given catalogue files...
                      ValidateCatalogueList(m_CatList);
                      
                      //Stage 5 - Validation Completed...
                      m_ProcessState.SetStageIndex(j,2);
                      m_ProcessState.SetProgressText("");
                      m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                      Thread.Sleep(INTERPROCESSDELAY);
                    }//endif - wait!          
                  }//endif - wait!
                }//endif - mode incorrect!

                //Stage 4 or 6 - Reporting...
                if (m_BkWorker.CancellationPending == false) {
                  j++;
                  m_ProcessState.SetStageIndex(j,1);
                  m_ProcessState.SetProgressPercentComplete(0);
                  m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_REPORTING);
                  m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                  Thread.Sleep(INTERPROCESSDELAY);

                  //Complete...
                  m_XMLReport = GenerateCatalogueListReportXML(m_CatList);
                  m_ProcessState.SetStageIndex(j,2);
                  m_ProcessState.SetProgressPercentComplete(100);
                  m_ProcessState.SetProgressText("");
                  m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
                  Thread.Sleep(INTERPROCESSDELAY);
                }//endif - wait!
              }//endif - Validation continue...
            }//endif - wait post pre-processing...
          }//endif - wait while initialising!
        }//endif - wait pre-processing...
      }//endif - wait...     
    }//end ProcessDiagnosticsAndRepairs

    //Recursive File Scan and record
    public void GetFiles(string SearchString, string RootDir) {   
      if (m_BkWorker.CancellationPending == false) {
        // A directory whose own name starts with '&' is skipped along with everything under it: i
        // is the last separator and j the first '&' at or after it, so j-i is 1 only when '&'
        // directly follows that separator.
        int i = RootDir.LastIndexOf(Path.DirectorySeparatorChar);
        int j = RootDir.IndexOf("&",i);
        if ((j-i)!=1) {
          m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_SUBDIRSCANNING + RootDir);
          m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);

          //Get any matching files for this directory   
          DirectoryInfo dirInfo = new DirectoryInfo(RootDir);
          // Only files directly in this directory are taken here. Subdirectories are walked one at
          // a time by the recursion below, depth first.
          FileInfo[] files = dirInfo.GetFiles(SearchString, SearchOption.TopDirectoryOnly);

          //Add any found files to the list
          foreach (FileInfo file in files) {
           m_FoundFiles.Add(file);
          }

          //Iteratively go through and get any sub-directories
          if (m_BkWorker.CancellationPending == false) {
            DirectoryInfo[] dirInfoArray = dirInfo.GetDirectories();
            foreach (DirectoryInfo dir in dirInfoArray) {
              if (m_BkWorker.CancellationPending == false) {GetFiles(SearchString, dir.FullName);}
            }
          };
        }
      };
    }//end GetFiles

    /// <summary>
    /// Returns null until a run reaches the report stage.
    /// </summary>
    public string GetReportXML() {return m_XMLReport;}

    //Specialised catalogue method(s)
    public void ValidateCatalogueList(List<CatalogueRecord> CatList) {
      int i = CatList.Count;
      decimal j = i > 0 ? 100m/i : 0;
      int k = 0;

      // The master record is validated along with the DSN records, so Count is never 0 after a
      // full pre-processing pass.
      foreach (CatalogueRecord record in CatList) {
        k++;
        if (m_BkWorker.CancellationPending == false) {
          m_ProcessState.SetProgressPercentComplete(Decimal.ToInt32(Decimal.Floor(k*j)));
          m_ProcessState.SetProgressText(Resource1.IDS_PROGRESS_VALIDATING + record.GetDSNLocation());
          m_BkWorker.ReportProgress(m_ProcessState.GetProgressPercentComplete(), m_ProcessState);
          record.ValidateRecord();
          Thread.Sleep(INTERPROCESSDELAY);
        }
      }//next record
    }//end ValidateCatalogueList

    public void RepairCatalogueList(List<CatalogueRecord> CatList) {
      PerformGenericRepairs(CatList);
    }//end RepairCatalogueList

    public string GenerateCatalogueListReportXML(List<CatalogueRecord> CatList) {
                                  //<CatalogueRecord UID="1" CatalogueName="Unknown Catalogue 1" ValidationResult="0" ValidationPass="1" DSNLocation="C:\Export\XX\yyy">
                                  //  <Resultset RSNum="1" MoreResults="0">
                                  //    <Column ColNum="1" SQLName="cmpname_e" SQLDataTypeID="231" SQLType="nvarchar" SQLLength="30" Value="Example Company" />
                                  //  </Resultset>
                                  //  <Resultset RSNum="2" MoreResults="0">
                                  //    <Column ColNum="1" SQLName="pri_ck" SQLDataTypeID="231" SQLType="nvarchar" SQLLength="1" Value="Y" />
                                  //    <Column ColNum="2" SQLName="ph_alarm" SQLDataTypeID="187" SQLType="char" SQLLength="1" Value="Y" />
                                  //  </Resultset>
                                  //</CatalogueRecord>
      String sReport = "<DataSet1>";

      // The result is a single root element, DataSet1, holding one fragment per record, in list
      // order.
      foreach (CatalogueRecord record in CatList) {
        sReport += record.ExtractXML();
      }
      sReport += "</DataSet1>";

      return sReport;
    }//end GenerateCatalogueListReportXML

    //Domain Routines
    private void AddMasterCatalogue(List<CatalogueRecord> CatList) {
      CatalogueRecord cRecord = null;

      if (CatList != null) {
        cRecord = new CatalogueRecord();
        if (cRecord != null) {
          //Local Server instance (i.e. SQLEXPESS on laptop/desktop)
          //Server must be named "<machine-name>\<instance-name>"
          //e.g. if server name is vwmsdeserver
          //the instancename would be "<machine-name>\VWMSDESERVER"

          string mysqlserver = System.Environment.MachineName + "\\VWMSDESERVER";
          cRecord.SetServer(mysqlserver);

          cRecord.SetUserID("sa");
          cRecord.SetUserPassword("<SA_PASSWORD>");
          cRecord.SetCatalogueName("Master");
          cRecord.SetDatabase("Master");
          // Added to an empty list, so the master always gets index 1.
          cRecord.SetIndex(CatList.Count + 1);
          cRecord.SetMaster(true);
          CatList.Add(cRecord);
        }
      }
    }//end AddMasterCatalogue   

    //Domain routines to be overridden by a derived class (if any)...
    public virtual void PreProcessFile(List<CatalogueRecord> CatList, FileInfo file) {
      CatalogueRecord cRecord;
      bool bContinue = true;

      //This is the domain implementation for dsn file pre-processing...
      //Create a record
      cRecord = new CatalogueRecord();  
      if (cRecord != null) {

        //Initialise the record from the dsn  file
        cRecord.InitialiseFromDSN(file);

        //Check for local/SQLExpress db...
        if (cRecord.GetServer() != "") 
        {
          //Check server
          //***nb the driver type is not checked here; validation will check for valid sqlserver driver name
            //Driver present
            if (cRecord.GetDriver() != "") {
              //Check Login
              if (cRecord.GetUserID() != "") {
                //Check Password
                if (cRecord.GetUserPassword() != "") {
                  //Find units.ini file (if any)
                  DirectoryInfo dirInfo = new DirectoryInfo(file.DirectoryName);
                  FileInfo[] fileInfo = dirInfo.GetFiles("units.ini", SearchOption.TopDirectoryOnly);
                  // units.ini is looked for only in the DSN file's own directory. Its Company
                  // value becomes the catalogue name.
                  if (fileInfo.Length > 0) {
                    //Read file to obtain Company
                    string[] filebuffer = File.ReadAllLines(Path.Combine(file.DirectoryName, "units.ini"));
                    string company = RetrieveFieldFromBuffer(filebuffer, "Company");

                    //Found, create the record
                    if (company != "") {
                      cRecord.SetCatalogueName(company);
                      // Only records whose company was found get an index. Records that stop at an
                      // error status keep whatever index CatalogueRecord starts with.
                      cRecord.SetIndex(CatList.Count + 1);
                    }
                    else {
                      cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGCOMPANYSETTING);
                    }
                  } else {
                    cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGINIFILE);
                  }//endif - ini-file present                  
                }
                else
                {
                    cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGPASSWORDSETTING);
                }
               }
                else
                {
                  cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGUSERIDSETTING);
                }
            }
            else
            {
              //Set Status of Record to MissingDriver
                cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGDRIVERSETTING);
            }
         }
        else //Not a local driver but may have a DBQ set... 
        { 
            if (cRecord.GetDBQ() == "") {
                //Set Status of Record to MissingServerSetting (since not local and does not have DBQ)
                cRecord.SetStatus(Resource1.IDS_ERROR_MISSINGSERVERSETTING);
            }
            else
            {
                //Driver is not a dsn and must be DBQ
                bContinue = false;
            }
        }

        // Records carrying an error status are still added, so they are validated and appear in
        // the report.
        if (bContinue) { CatList.Add(cRecord);}
      }
    }//end PreProcessFile

    //Domain Repairs
    private void PerformGenericRepairs(List<CatalogueRecord> CatList){

      //1. Amend master catalogue password according to the server version
      RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Microsoft SQL Server\\VWMSDESERVER\\MSSQLServer\\CurrentVersion");
      // If the instance key is missing, no repairs at all are made, not even per-record DSN
      // repairs.
      if (subkey == null) {return;} //Instance not registered: version unknown, so nothing to repair
      string Ver = subkey.GetValue("CurrentVersion").ToString();
      // The major version is the text before the first '.', so "9.00.1399" gives 9. Only 8 selects
      // the other password string.
      int MajorVer = Convert.ToInt32(Ver.Substring(0,Ver.IndexOf(".")));
      string PwdStr = Resource1.IDS_SQLSTRING_AMENDPASSWORD;
      // Index 0 is the master record, because InitialiseCatalogueList adds it before any DSN
      // record. Nothing is repaired unless the master itself passed validation.
      CatalogueRecord record = CatList[0];
      if (record != null) {
        if (record.GetValidationResult()) {
          // The password is appended as a quoted SQL literal to the amend statement, then run on
          // the master connection.
          if (MajorVer == 8) {PwdStr += "'<VWUSER_PASSWORD_V8>'";} else {PwdStr += "'<VWUSER_PASSWORD>'";}
          record.ExecuteSQLCommand_NoResult(PwdStr);

          //2. Attempt to repair individual catalogue entries for:
          // a. recreate connection string from inspection of dsn file settings
          foreach (CatalogueRecord myrecord in CatList) {
            // Only records that failed the first validation are rebuilt. The second validation
            // pass then re-checks every record, including the ones that passed.
            if ((m_BkWorker.CancellationPending == false) && (myrecord.GetValidationResult()==false)) {
              myrecord.RepairDSN(MajorVer);
            }
          }
        }
      }
    }//end PerformGenericRepairs
  }//end class CatalogueListWorkspace
}//end namespace VWDBDiagnostics
