/*
 * Tests AddInInstaller's install and uninstall against a stub registermceapp.exe, with windir and
 * the Mono registry redirected into a fresh temporary folder. The static constructor prepares that
 * folder once. Each test builds its installer through Installer, which first clears the log and
 * the Media Center registry key. The log is read back as one line of tool arguments per run.
 */
using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using RegisterAddIn;
using Xunit;

public class AddInInstallerTests
{
    static readonly string s_sTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    static readonly string s_sLog = Path.Combine(s_sTemp, "ehome", "registermceapp.log");

    /// <summary>
    /// This runs before any test touches the registry, so Mono's registry lands in the temp folder;
    /// windir points there so the stub is found under ehome.
    /// </summary>
    static AddInInstallerTests()
    {
        // Mono reads MONO_REGISTRY_PATH once, at the first registry access
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_sTemp, "registry"));
        Environment.SetEnvironmentVariable("windir", s_sTemp);
        Directory.CreateDirectory(Path.Combine(s_sTemp, "ehome"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ehome/registermceapp.exe"),
            Path.Combine(s_sTemp, "ehome", "registermceapp.exe"));
    }

    /// <summary>
    /// A null Ident leaves the key absent altogether; DeleteSubKey with false does not throw when
    /// the key is already gone.
    /// </summary>
    static AddInInstaller Installer(string sIdent, string sAllUsers, string sRegistrationFile)
    {
        const string sKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center";
        File.Delete(s_sLog);
        Registry.LocalMachine.DeleteSubKey(sKey, false);
        if (sIdent != null)
            Registry.LocalMachine.CreateSubKey(sKey).SetValue("Ident", sIdent);

        AddInInstaller installer = new AddInInstaller();
        installer.Context = new InstallContext();
        installer.Context.Parameters["allusers"] = sAllUsers;
        installer.Context.Parameters["mcereg"] = sRegistrationFile;
        installer.Context.Parameters["assemblypath"] = Path.Combine(s_sTemp, "RegisterAddIn.dll");
        return installer;
    }

    [Fact]
    public void InstallThenUninstallRunsTheToolWithTheSavedState()
    {
        AddInInstaller installer = Installer("3.0", "1", "addin.xml");
        Hashtable state = new Hashtable();
        installer.Install(state);
        // The same Hashtable carries the install's saved state into Uninstall.
        installer.Uninstall(state);

        // The registration file resolves against the folder of assemblypath, which here is the
        // temp folder.
        string sFile = s_sTemp + @"\addin.xml";
        Assert.Equal(new[] { "/allusers " + sFile, "/u /allusers " + sFile }, File.ReadAllLines(s_sLog));
    }

    [Fact]
    public void InstallAndUninstallFailWhenTheToolCannotStart()
    {
        AddInInstaller installer = Installer("3.0", "1", "addin.xml");
        Hashtable state = new Hashtable();
        // Points windir at a folder with no ehome stub; the finally block restores it so later
        // tests still find the tool.
        Environment.SetEnvironmentVariable("windir", Path.Combine(s_sTemp, "missing"));
        try
        {
            Assert.ThrowsAny<Exception>(() => installer.Install(state));
            Assert.ThrowsAny<Exception>(() => installer.Uninstall(state));
        }
        finally
        {
            Environment.SetEnvironmentVariable("windir", s_sTemp);
        }
    }

    [Theory]
    [InlineData("2.8")]
    [InlineData("three")]
    [InlineData(null)]
    public void InstallIsRefusedBeforeMediaCenter2005(string sIdent)
    {
        // Covers an old version, a non-numeric Ident and a missing Ident.
        Assert.Throws<InstallException>(() => Installer(sIdent, "1", "addin.xml").Install(new Hashtable()));
        // An absent log means the tool never ran.
        Assert.False(File.Exists(s_sLog));
    }

    [Theory]
    [InlineData(null, "addin.xml")]
    [InlineData("true", "add\"in.xml")]
    public void OnlyOneMeansAllUsersAndQuotesAreDropped(string sAllUsers, string sRegistrationFile)
    {
        Installer("3.0", sAllUsers, sRegistrationFile).Install(new Hashtable());
        // Neither null nor true adds /allusers, and the quote is removed from add"in.xml, leaving
        // addin.xml.
        Assert.Equal(new[] { s_sTemp + @"\addin.xml" }, File.ReadAllLines(s_sLog));
    }
}
