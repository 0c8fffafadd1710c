/*
 * Command-line entry point that diagnoses the catalogues under a folder, also repairing them when
 * the word repair is given, and prints the report XML to standard output.
 */
using System;
using System.ComponentModel;

namespace VWDBDiagnostics
{
  class Program
  {
    //mono VWDBDiagnostics.exe <catalogue folder> [repair]
    static int Main(string[] args) {
      if (args.Length < 1) {
        Console.WriteLine("usage: VWDBDiagnostics <catalogue folder> [repair]");
        return 1;
      }

      // Only an exact, lowercase second argument "repair" selects mode 1; anything else diagnoses.
      int mode = ((args.Length > 1) && (args[1] == "repair")) ? 1 : 0;
      CatalogueListWorkspace workspace = new CatalogueListWorkspace();
      workspace.InitialiseWorkspace(args[0], mode);
      string[] stages = (mode == 1) ? workspace.GetRepairStages() : workspace.GetDiagnosticStages();

      BackgroundWorker worker = new BackgroundWorker();
      worker.WorkerReportsProgress = true;
      worker.WorkerSupportsCancellation = true;
      worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) {
        ProcessState state = (ProcessState)e.UserState;
        Console.WriteLine(stages[state.GetStageIndex()] + (state.GetStageState() == 1 ? " started " : " done ") +
                          e.ProgressPercentage + "% " + state.GetProgressText());
      };
      // Setting e.Cancel stops Ctrl+C from ending the process; the run is asked to stop through
      // the worker instead.
      Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
        e.Cancel = true;
        worker.CancelAsync();
      };

      // Runs on this thread, using the worker only as a progress and cancellation channel, since
      // RunWorkerAsync is never called.
      workspace.ProcessDiagnosticsAndRepairs(worker);
      Console.WriteLine(workspace.GetReportXML());
      return 0;
    }//end Main
  }//end class Program
}//end namespace VWDBDiagnostics
