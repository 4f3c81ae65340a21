// Stand-in for the maker's ILVSLib and ILStandardLIB libraries (not to be had here): only the members that src/Host calls.
using System;
using System.Data;

namespace ILVSLib
{
    public class ilAppFlags
    {
        public string UserGID = Guid.Empty.ToString();
        public bool IsStandAlone, DisableUserLogin, ShowServerName, DisableDeleteProject, DisableNewProject, DisableUserIsAlive;
        public bool ShowWPCode, ShowWPId, DisableUsersEdit, DisableExportProject, DisableImportProject, ShowAboutForm;
        public int AppTitleId;
    }

    public static class ilLIB
    {
        public static ilAppFlags AppFlags = new ilAppFlags();

        // "Name=Value" tokens apart by separator: the value of the named one, or string.Empty
        public static string ReadToken(string name, string flags, string separator)
        {
            foreach (string token in (flags ?? "").Split(separator))
            {
                string[] pair = token.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == name)
                {
                    return pair[1].Trim();
                }
            }
            return string.Empty;
        }

        public static void ThrowExceptionSNH(string message)
        {
            throw new Exception(message);
        }

        public static void SetColumnsToEditable(DataTable table, string columns)
        {
            foreach (string column in columns.Split(';'))
            {
                table.Columns[column].ReadOnly = false;
            }
        }
    }

    // The host's wait window; this stand-in has no window.
    public class ilWaitMessageFrm
    {
        public void ShowWait(string title, string message) { }
        public void CloseWait() { }
    }
}

namespace ILStandardLIB
{
    public static class ilStandardLIB
    {
        // the part of s before the first token; s keeps the rest ("01.02.03" gives "01", leaving "02.03")
        public static string StrUpToToken(ref string s, string token)
        {
            int i = s.IndexOf(token, StringComparison.Ordinal);
            string ret = i < 0 ? s : s.Substring(0, i);
            s = i < 0 ? "" : s.Substring(i + token.Length);
            return ret;
        }
    }
}
