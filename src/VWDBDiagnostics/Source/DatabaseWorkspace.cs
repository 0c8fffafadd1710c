using System;

namespace VWDBDiagnostics
{
  class DatabaseWorkspace
  {
    //Value of the line "field=value" in the buffer (field not case sensitive), "" when there is none
    public static string RetrieveFieldFromBuffer(string[] buffer, string field) {
      foreach (string line in buffer) {
        int i = line.IndexOf("=");
        // i > 0 skips lines with no "=" or an empty key; the first matching line wins.
        if ((i > 0) && (String.Compare(line.Substring(0, i).Trim(), field, true) == 0)) {
          // The value may itself contain "=", as only the first one splits.
          return line.Substring(i + 1).Trim();
        }
      }//next line
      return "";
    }//end RetrieveFieldFromBuffer
  }//end class DatabaseWorkspace
}//end namespace VWDBDiagnostics
