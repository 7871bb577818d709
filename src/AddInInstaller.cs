/*
 * Installs and uninstalls an add-in by running registermceapp.exe from the Windows ehome folder
 * against a registration file in the installed assembly's folder. Install reads the allusers and
 * mcereg context parameters and saves them in the state dictionary, so Uninstall later uses the
 * same values. It then runs base installation and registers. Uninstall reads the saved values,
 * runs base uninstallation, then unregisters with /u. Both first call IsMCE, which stops the
 * operation unless the Media Center Ident registry value parses to at least 3.0.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace RegisterAddIn
{
    [RunInstaller(true)] 
    public class AddInInstaller : System.Configuration.Install.Installer
    {

        #region Private Constants

        /// <summary>
        /// Names of installer context parameters; the first two also serve as keys in the saved
        /// state dictionary.
        /// </summary>
        private const string s_sAllUsersFlag = "allusers";
        private const string s_sAssemblyPathFlag = "assemblypath";
        private const string s_sRegistrationFileFlag = "mcereg";

        #endregion

        #region Public Methods


        public override void Install(IDictionary stateSaver)
        {
            // IsMCE runs first, so its InstallException stops the install before anything is saved.
            IsMCE();

            try
            {
                // retrieve context parameters
                string allUsers = this.Context.Parameters[s_sAllUsersFlag];
                bool bAllUsers = false;
                // Only "1" turns on all-users registration; a missing value or something like
                // "true" leaves it false.
                if ((allUsers != null) && (string.Compare("1", allUsers, true) == 0))
                {
                    bAllUsers = true;
                }
				
                // Uninstall casts this entry straight to bool, so it must be saved on every
                // install.
                stateSaver.Add(s_sAllUsersFlag, bAllUsers);

                string sRegistrationFile = Context.Parameters[s_sRegistrationFileFlag];
                // Saved even when null, which happens when the mcereg parameter was not passed.
                stateSaver.Add(s_sRegistrationFileFlag, sRegistrationFile);

                // install
                base.Install(stateSaver);

                // register the application
                RegisterApp(true, bAllUsers, sRegistrationFile);
            }
            catch(Exception)
            {
                throw;
            }

        }


        public override void Uninstall(IDictionary savedState)
        {
            IsMCE();

            try
            {
                // Unboxing a missing entry throws, so this relies on the state saved by Install.
                bool bAllUsers = (bool)savedState[s_sAllUsersFlag];
                string sRegistrationFile = (string)savedState[s_sRegistrationFileFlag];

				base.Uninstall(savedState);

                RegisterApp(false, bAllUsers, sRegistrationFile);
            }
            catch(Exception)
            {
                throw;
            }
        }
       
        #endregion


        #region Private Methods
       
        /// <summary>
        /// Reports only by throwing InstallException. Returning normally means the check passed.
        /// </summary>
        private void IsMCE()
        {
            bool isMCE = true;
            
            bool bIsMCE2005 = false;

            try
            {
                if (isMCE) 
                {
                    Microsoft.Win32.RegistryKey mceKey = 
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center"); 
                    if (mceKey != null) 
                    { 
                        string szIdent = mceKey.GetValue("Ident") as String; 
                        if ((szIdent != null) && (szIdent.Length > 0)) 
                        { 
                            // The value is parsed with the invariant culture, so "3.0" gives true
                            // and "2.8" gives false. A missing key, an empty value or text that
                            // fails to parse leaves the flag false.
                            bIsMCE2005 = float.Parse(szIdent, System.Globalization.NumberFormatInfo.InvariantInfo) >= 3.0f; 
                        } 
                    }
                }
            }
            catch (System.Exception) 
            { 
            }
        
            if (!isMCE)
            {
                throw new InstallException("This AddIn can only be installed on Media Center Editions of Windows XP.");
            }

            if (!bIsMCE2005)
            {
                throw new InstallException("This AddIn can only be installed on Windows XP Media Center Edition 2005 or later.");
            }
       
        }

        		
		/// <summary>
		/// If bRegister = true, then it will register the plugin
        /// otherwise it will unregister the plugin
		/// </summary>
		private void RegisterApp(bool bRegister, bool bAllUsers, string sRegistrationFile)
		{
			StringBuilder toolPath = new StringBuilder();
			toolPath.Append(Environment.GetEnvironmentVariable("windir"));
			// With windir set to C:\Windows, this gives C:\Windows\ehome\registermceapp.exe.
			toolPath.Append(@"\ehome\registermceapp.exe");

			//
			// build up the args string
			//
			StringBuilder builder = new StringBuilder();

            // Unregistering for all users yields arguments like /u /allusers "C:\App\reg.xml".
            if(!bRegister)
			    builder.Append("/u ");

			if (bAllUsers)
			{
				builder.Append("/allusers ");
			}

			// The assemblypath parameter supplies the folder. FileInfo throws if it is null.
			FileInfo fileInfo = new FileInfo(Context.Parameters[s_sAssemblyPathFlag]);
            // Stripping quotes keeps the name from closing the quoted argument early. A null name
            // leaves only the folder and a trailing backslash.
            string sSafeRegistrationFile = (sRegistrationFile == null) ? null : sRegistrationFile.Replace("\"", string.Empty);
            builder.Append("\"" + fileInfo.DirectoryName + "\\" + sSafeRegistrationFile + "\"");

			//
			// setup the process
			//
			ProcessStartInfo oProcInfo = new ProcessStartInfo(toolPath.ToString(), builder.ToString());
			oProcInfo.CreateNoWindow = true;
			oProcInfo.RedirectStandardOutput = true;
			// Output redirection requires shell execution to be off.
			oProcInfo.UseShellExecute = false;

            // run as admin
            oProcInfo.Verb = "runas";

			Process oProcess = new Process();
			oProcess.StartInfo = oProcInfo;

			//
			// run and wait for complete
			//
			oProcess.Start();
			// Reads the output to its end, so a full pipe can't block the tool, and waits so that
			// registration or unregistration finishes before the installer moves on.
			oProcess.StandardOutput.ReadToEnd();
			oProcess.WaitForExit();
			oProcess.Close();
		}

        #endregion
    }
}
