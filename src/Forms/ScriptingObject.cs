/*
 * Exposes a COM-visible object whose ElementClicked call maps an id to a temporary file through
 * the DataToSign and opens that file with the default shell handler.
 */
using GARDELIX.Data;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    [ComVisible(true)]
    [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
    public class ScriptingObject
    {
        private Form form;
        private DataToSign data;

        public ScriptingObject(Form form, DataToSign data)
        {
            this.form = form;
            this.data = data;
        }

        public void ElementClicked(string id)
        {
            // A null path means the id matched no file, so nothing is launched.
            string path = data.GetTempFileNameByHash(id);
            if (path != null)
            {
                try
                {
                    ProcessStartInfo si = new ProcessStartInfo(path);
                    // Shell execution lets the OS choose the program registered for the file type
                    // rather than running path as an executable.
                    si.UseShellExecute = true;
                    Process.Start(si);
                }
                catch ( Exception ) {}
            }
            
        }
    }
}
