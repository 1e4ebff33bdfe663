using System.IO;
using CommonCode;
using Microsoft.Win32;
using Xunit;

[Collection("service")]
public class SettingsAndLogTests
{
    readonly ServiceFixture service;

    public SettingsAndLogTests(ServiceFixture fixture)
    {
        service = fixture;
        service.UseTcp();
    }

    [Fact]
    public void AbsentSettingsReadTheirDefaultAndInitNeverOverwrites()
    {
        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\POSPC_SYRINOR", true);
        // Passing false means no exception when the value is already absent.
        key.DeleteValue("PC_PORT_BaudRate", false);
        Registery settings = new Registery();
        Assert.Equal(9600, settings.Get_PC_PORT_BaudRate());
        // Init_Registry writes a value only when it is absent, so the 19200 set below survives the
        // second call.
        settings.Init_Registry();
        Assert.Equal(9600, key.GetValue("PC_PORT_BaudRate"));
        settings.Set_PC_PORT_BaudRate(19200);
        settings.Init_Registry();
        Assert.Equal(19200, new Registery().Get_PC_PORT_BaudRate());
        settings.Set_LogPathName("/tmp/x");
        // A trailing slash is appended to the stored path.
        Assert.Equal("/tmp/x/", settings.Get_LogPathName());
        // Later tests log under the fixture folder, so the path is put back.
        settings.Set_LogPathName(service.Folder + "/log");
    }

    [Fact]
    public void TheLogTakesLinesOnlyWhileISLogIsOne()
    {
        string log = service.Folder + "/log/POSPC.LOG";
        new SimpleLogger(true).Info("first line");
        service.Settings.Set_ISLOG(0);
        new SimpleLogger(true).Info("second line");
        // Logging is turned back on before the asserts, so a failure does not leave it off for
        // other tests.
        service.Settings.Set_ISLOG(1);
        string text = File.ReadAllText(log);
        Assert.Contains("[INFO]    first line", text);
        Assert.DoesNotContain("second line", text);
    }
}
