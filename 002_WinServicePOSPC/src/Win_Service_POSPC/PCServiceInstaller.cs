using System.Linq;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Win_Service_POSPC
{
  /// <summary>
  /// Lets ManagedInstallerClass, called from Program.Main, find this installer.
  /// </summary>
  [RunInstaller(true)]
  public class PCServiceInstaller : Installer
  {
    public PCServiceInstaller()
    {
      
      ServiceProcessInstaller spi = new ServiceProcessInstaller();
      ServiceInstaller si = new ServiceInstaller();

      // Service will run under system account
      spi.Account = ServiceAccount.LocalSystem ;
      // Not used with LocalSystem, which takes no credentials.
      spi.Username = null ;
      spi.Password = null ;

      // ServiceName must equal those on ServiceBase derived classes.
      // viewable from Component Services..
      
    
      
      si.DisplayName = "POSPC PRINEVIK";
      // Starts with Windows, with no user logged on.
      si.StartType = ServiceStartMode.Automatic;
      // Must equal the ServiceName set in the PCService constructor.
      si.ServiceName = "POSPC_SYRINOR";
          

      
      // Add installers to collection. Order is not important.
      Installers.Add(spi);
      Installers.Add(si);
    }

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

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new Container();
    }

    #endregion Component Designer generated code
    
    private IContainer components = null;

  }
}
