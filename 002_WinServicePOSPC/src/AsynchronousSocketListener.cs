using System;
using System.Data;
using System.Configuration.Install;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Text;
using CommonCode;
using Newtonsoft.Json;
using System.IO;

// State object for reading client data asynchronously
public class StateObject{
  public Socket workSocket = null;
  public const int BufferSize = 1024;
  public byte[] buffer = new byte[BufferSize];
  public StringBuilder sb = new StringBuilder();
}

public class AsynchronousSocketListener {

  
  public CommonCode.SimpleLogger logger= new CommonCode.SimpleLogger(true);

  // Thread signal.
  public static ManualResetEvent allDone = new ManualResetEvent(false);

  public AsynchronousSocketListener() {
  }
  public void StartListening() {
    
    Registery ObjReg = new Registery();

    string ip=ObjReg.Get_WIN_SERVICE_IP();
    int port=ObjReg.Get_WIN_SERVICE_PORT();

    IPEndPoint ipsocket = new IPEndPoint(IPAddress.Parse(ip), port);
    logger.Info("StartListening ..");
    logger.Info("ipsocket.IPAddress : " + ip);
    logger.Info("ipsocket.PortNumber : " + port);
    Utility.AddLog("IPAddress:" + ip + " --- Port :" + port);

    Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

        try {                    
      listener.Bind(ipsocket);
      listener.Listen(1);
      while (true) {
        allDone.Reset();

        listener.BeginAccept(new AsyncCallback(AcceptCallback),listener );

        allDone.WaitOne();
      }
    }
    catch (Exception e) {
      Utility.AddLog(e.ToString());
    }
  }
  private void AcceptCallback(IAsyncResult ar){
    // Signal the main thread to continue.
    allDone.Set();
    
    // Get the socket that handles the client request.
    Socket listener = (Socket) ar.AsyncState;
    Socket handler = listener.EndAccept(ar);

    // Create the state object.
    StateObject state = new StateObject();
    state.workSocket = handler;
    handler.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
  }
  private void ReadCallback(IAsyncResult ar) {

        String content = String.Empty;
        // Retrieve the state object and the handler socket
        // from the asynchronous state object.

        StateObject state = (StateObject) ar.AsyncState;
        Socket handler = state.workSocket;

        // Read data from the client socket.
        int bytesRead = handler.EndReceive(ar);

        if (bytesRead > 0) {
            // There  might be more data, so store the data received so far.

            state.sb.Append (Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
            // content may be more then 1 packet
            // Check for end-of-file tag. If it is not there, read 
            // more data.

            content = state.sb.ToString();
            if (content.IndexOf("}") > -1 ) {

                // Read all data.....
                //Mobile read all data  and call Pos....
                CommonCode.POS_PC.Result objresult=Utility.RunServiceOnPos(content);
                
                Send(handler, JsonConvert.SerializeObject(objresult, Formatting.Indented));

            } else{
                // Not all data received. Get more.
                handler.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0,new AsyncCallback(ReadCallback), state);
            }
        }
    }
    private void Send(Socket handler, String data) {
        // Convert the string data to byte data using ASCII encoding.
        byte[] byteData = Encoding.ASCII.GetBytes(data);
        
        // Begin sending the data to the remote device.
        handler.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), handler);
    }
    private void SendCallback(IAsyncResult ar){

      Socket handler = (Socket) ar.AsyncState;

      try{
        int bytesSent = handler.EndSend(ar);
        logger.Info(String.Format("End Sent {0} bytes to client.", bytesSent));
      }catch (Exception e) 
      {
        Utility.AddLog(e.ToString());
      }finally{
        handler.Shutdown(SocketShutdown.Both);
        handler.Close();
      }

    }

}
