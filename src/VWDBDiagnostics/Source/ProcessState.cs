/*
 * Carries one progress snapshot: an index into the caller's stage list, whether that stage has
 * started (1) or finished (2), a percent and a text. It travels as the UserState of
 * BackgroundWorker progress events, where Program and the tests read it back.
 */
using System;

namespace VWDBDiagnostics
{
  class ProcessState
  {
    private int m_StageIndex;                                //Index into the stage list
    private int m_StageState;                                //1 = stage started, 2 = stage done
    private int m_ProgressPercentComplete;
    private string m_ProgressText = "";

    public void SetStageIndex(int StageIndex, int StageState) {
      m_StageIndex = StageIndex;
      m_StageState = StageState;
    }

    public int GetStageIndex() {return m_StageIndex;}
    public int GetStageState() {return m_StageState;}
    public void SetProgressPercentComplete(int Percent) {m_ProgressPercentComplete = Percent;}
    public int GetProgressPercentComplete() {return m_ProgressPercentComplete;}
    public void SetProgressText(string Text) {m_ProgressText = Text;}
    public string GetProgressText() {return m_ProgressText;}
  }//end class ProcessState
}//end namespace VWDBDiagnostics
