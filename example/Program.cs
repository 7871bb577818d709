/*
 * Runs the Installer subclasses that an assembly exports, as InstallUtil does, to install them or,
 * with /u, to uninstall them. The last argument names the assembly, and each earlier one becomes a
 * context parameter or the uninstall switch. Install saves each installer's state dictionary,
 * keyed by its type's full name, to an .InstallState file next to the assembly. Uninstall reads
 * that file back, hands each installer its own dictionary, and then deletes the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallAddIn
{
    /// <summary>
    /// Does the installer host's part, as InstallUtil does:
    /// InstallAddIn.exe [/u] [/name=value ...] path/to/RegisterAddIn.dll
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                bool bUninstall = false;
                // The last argument is the assembly; with no arguments this index is -1, and the
                // throw is caught below, returning 1.
                string sAssemblyPath = Path.GetFullPath(args[args.Length - 1]);
                InstallContext context = new InstallContext();

                for (int i = 0; i < args.Length - 1; i++)
                {
                    // The first character is dropped whatever it is, so /name=value and
                    // -name=value both work; an argument without '=' matters only if it equals u,
                    // ignoring case.
                    string sArg = args[i].Substring(1);
                    int iEquals = sArg.IndexOf('=');
                    if (iEquals < 0)
                        bUninstall |= string.Compare("u", sArg, true) == 0;
                    else
                        context.Parameters[sArg.Substring(0, iEquals)] = sArg.Substring(iEquals + 1);
                }
                // This is set after the loop, so any user-supplied assemblypath is overwritten.
                context.Parameters["assemblypath"] = sAssemblyPath;

                // the saved state keeps one dictionary for each installer type
                string sStateFile = Path.ChangeExtension(sAssemblyPath, ".InstallState");
                BinaryFormatter formatter = new BinaryFormatter();
                Hashtable state = new Hashtable();
                if (bUninstall)
                {
                    using (FileStream stream = File.OpenRead(sStateFile))
                        state = (Hashtable)formatter.Deserialize(stream);
                }

                foreach (Type type in Assembly.LoadFrom(sAssemblyPath).GetExportedTypes())
                {
                    if (!type.IsSubclassOf(typeof(Installer)) ||
                        !RunInstallerAttribute.Yes.Equals(Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute))))
                        continue;

                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    if (bUninstall)
                    {
                        // A type with no entry in the saved state gets a null dictionary.
                        installer.Uninstall((IDictionary)state[type.FullName]);
                    }
                    else
                    {
                        Hashtable stateSaver = new Hashtable();
                        installer.Install(stateSaver);
                        state[type.FullName] = stateSaver;
                    }
                }

                if (bUninstall)
                {
                    File.Delete(sStateFile);
                }
                else
                {
                    using (FileStream stream = File.Create(sStateFile))
                        formatter.Serialize(stream, state);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, including a missing state file or a bad argument, ends here with
                // exit code 1.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
