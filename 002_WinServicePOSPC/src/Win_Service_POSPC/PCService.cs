using System;
using System.Reflection;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;
using System.ServiceProcess;
using WCFServiceLibrary;
using WCFServiceLibrary.CORS;
using CommonCode;
using System.ServiceModel;

namespace Win_Service_POSPC
{
  public class PCService : System.ServiceProcess.ServiceBase
  {
    internal static ServiceHost myServiceHost = null;
    AsynchronousSocketListener mySocketListener = null;

    public PCService() {

        // Matches the ServiceName that PCServiceInstaller installs the service under.
        this.ServiceName = "POSPC_SYRINOR";
        this.EventLog.Source = "POSPC SYRINOR Service";
        this.EventLog.Log = "Application";

        // These Flags set whether or not to handle that specific
        // type of event. Set to true if you need it, false otherwise.
        this.CanHandlePowerEvent = true;
        this.CanHandleSessionChangeEvent = true;
        this.CanPauseAndContinue = true;
        this.CanShutdown = true;
        this.CanStop = true;
        
        // Set Up a Log Source
       if (!EventLog.SourceExists("POSPC SYRINOR"))
       {
            // CreateEventSource throws if the source already exists, hence the check first.
            EventLog.CreateEventSource("POSPC SYRINOR", @"Application");
        }
    } 

    // Called when the server thread begins
    // Use this function to initialize all objects you need
    // to service requests. Don't forget to kick
    // Start the listener thread, after initializing
    // objects
    protected override void OnStart(string[] args)
    {
      SimpleLogger Logger = new SimpleLogger(false);

      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

      //init Regedit
      Registery ObjReg=new Registery();
      ObjReg.Init_Registry();

      // 0 selects the raw socket listener; any other value hosts the WCF web service. Only one of
      // the two ever runs.
      if(ObjReg.Get_RunningService()==0){

            mySocketListener = new AsynchronousSocketListener();
            // StartListening blocks in its accept loop, so it gets its own thread and OnStart can
            // return.
            Thread  listenerThread = new Thread(new ThreadStart( mySocketListener.StartListening));
            listenerThread.Start();
            return;

      }

      // The host is static, so any previous instance is closed before a new one is opened.
      if (myServiceHost != null)
          myServiceHost.Close();    

      string uri = "http://localhost:" +  Convert.ToString(ObjReg.Get_WEB_SERVICE_PORT()) + "/bpmpospc/";
      
      Logger.Info(string.Format("Web Service Started = {0} ", uri));
      
      myServiceHost = new CorsEnabledServiceHost(typeof(POSPC), new Uri[] { new Uri(uri) });                        
      myServiceHost.Open();
    }

    

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      new SimpleLogger(true).Fatal(e.ExceptionObject.ToString());
      base.OnStart(new string[0]);
    }

    // This function is called when the server is sent a STOP message.
    // Use it to reclaim resources, and stop the worker thread.
    protected override void OnStop()
    {

        if (myServiceHost != null)
        {
            myServiceHost.Close();
            myServiceHost = null;
        }

        if (mySocketListener != null)
        {
            mySocketListener.StopListening();
            mySocketListener = null;
        }
        
        // Runs after both listeners are closed. LogPathName is joined without a separator, so it
        // must end with one. POSPC.LOG is renamed with the stop time in yyyyMMdd HHmmss form.
        string LogPathName=new Registery().Get_LogPathName();
        // Move Log File 
        string dateTemplate = "yyyyMMdd HHmmss";
        if(File.Exists (LogPathName + @"POSPC.LOG") )
              File.Move (LogPathName + @"POSPC.LOG", LogPathName + @"POSPC_" + System.DateTime.Now.ToString (dateTemplate)+ ".LOG");

    }

 
    /*   a few more overridable functions you may be interested in
    */

    protected override void OnPause() { base.OnPause(); }

    protected override void OnContinue() { base.OnContinue(); }

    protected override void OnShutdown() { base.OnShutdown(); }

    protected override void OnCustomCommand(int command) { base.OnCustomCommand(command); }

    protected override bool OnPowerEvent (PowerBroadcastStatus powerStatus)
          { return base.OnPowerEvent (powerStatus); }

    protected override void OnSessionChange (SessionChangeDescription changeDescription)
          { base.OnSessionChange (changeDescription); }


    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
   
     private void InitializeComponent()
    {
      this.ServiceName="bpmpospc";
    }

    private System.ComponentModel.IContainer components = null;
  }

  internal static class Program
  {
    // The main entry point for the process 
    static void Main(string[] args)
    {
      // From a console the program only installs or uninstalls; the service runs only when the
      // service control manager starts it.
      if (Environment.UserInteractive)
      {   
          if (args.Length != 0)
          {
              // The first character is dropped, so "/i" and "--install" both match, as do "/u" and
              // "--uninstall". Any other argument does nothing.
              string parameter = args[0].Substring(1).ToLower();
              switch (parameter)
              {
                  case "-install":
                  case "i":
                      ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                      break;
                  case "-uninstall":
                  case "u":
                      ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                      break;
              }
          }
          return;
      }
      else
      {
          ServiceBase.Run(new PCService());
      }
    }
  }
}
