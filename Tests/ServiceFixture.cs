using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CommonCode;
using CommonCode.POS_PC;
using Newtonsoft.Json;
using Win_Service_POSPC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TestService : PCService
{
    public void RunOnStart() { OnStart(new string[0]); }
    public void RunOnStop() { OnStop(); }
}

/// <summary>
/// The service started once in socket mode, as mono-service starts it, with the terminal stand-in
/// on TCP and on the PC end's partner of a socat serial pair. Needs MONO_REGISTRY_PATH set.
/// </summary>
public class ServiceFixture : IDisposable
{
    public const int ListenerPort = 17124, WebPort = 17128, TerminalPort = 17130;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "pospc-tests-" + Guid.NewGuid().ToString("N"));
    public readonly Registery Settings = new Registery();
    public readonly TestService Service = new TestService();
    readonly Process socat;

    public ServiceFixture()
    {
        Directory.CreateDirectory(Folder);
        Settings.Set_LogPathName(Folder + "/log");
        Settings.Set_WIN_SERVICE_PORT(ListenerPort);
        Settings.Set_WEB_SERVICE_PORT(WebPort);
        UseTcp();
        PosTerminal.Start(new[] { "--tcp", TerminalPort.ToString(), "--balance", "500000" });
        socat = Process.Start("socat", string.Format("pty,link={0}/pc,raw,echo=0 pty,link={0}/pos,raw,echo=0", Folder));
        Start();
    }

    /// <summary>Starts the service and waits until the listener and the serial pair are there.</summary>
    public void Start()
    {
        Service.RunOnStart();
        for (int i = 0; i < 100 && !(File.Exists(Folder + "/pos") && Answers(ListenerPort)); i++)
            Thread.Sleep(100);
    }

    /// <summary>The settings every test starts from: the stand-in over TCP/IP.</summary>
    public void UseTcp()
    {
        Settings.Set_CommunicationType("TCP/IP");
        Settings.Set_POS_IP("127.0.0.1");
        Settings.Set_POS_TCP_PORT(TerminalPort);
        Settings.Set_PC_PORT_ReadTimeout(5000);
        Settings.Set_RunningService(0);
        Settings.Set_ISLOG(1);
    }

    static bool Answers(int port)
    {
        try { using (new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>A request to the socket listener, as a client sends it: in parts, a pause between them.</summary>
    public static Result Send(params string[] parts)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", ListenerPort))
        using (NetworkStream stream = client.GetStream())
        {
            foreach (string part in parts)
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(part);
                stream.Write(bytes, 0, bytes.Length);
                Thread.Sleep(parts.Length > 1 ? 300 : 0);
            }
            return JsonConvert.DeserializeObject<Result>(new StreamReader(stream).ReadToEnd());
        }
    }

    public void Dispose()
    {
        socat.Kill();
        Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
