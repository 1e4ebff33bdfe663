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
  // Keeps the bytes of a UTF-8 character that is split between two reads.
  public Decoder decoder = Encoding.UTF8.GetDecoder();
}

/// <summary>
/// Accepts one TCP connection at a time on the address and port read from the registry. Each
/// connection carries one JSON request, gets one JSON reply and is then closed.
/// </summary>
public class AsynchronousSocketListener {

  
  public CommonCode.SimpleLogger logger= new CommonCode.SimpleLogger(true);

  // Thread signal.
  public static ManualResetEvent allDone = new ManualResetEvent(false);

  Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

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

        try {                    
      listener.Bind(ipsocket);
      // Backlog of 1: at most one more connection waits in the queue while another is being
      // accepted.
      listener.Listen(1);
      while (true) {
        // Reset before BeginAccept so the wait below blocks until this accept's callback fires. A
        // new accept is posted only after the previous one has been taken.
        allDone.Reset();

        listener.BeginAccept(new AsyncCallback(AcceptCallback),listener );

        allDone.WaitOne();
      }
    }
    catch (Exception e) {
      // This is also how the loop ends: once StopListening has closed the socket, the next
      // BeginAccept throws here.
      Utility.AddLog(e.ToString());
      listener.Close();
    }
  }
  // Called by the stop: the accept loop ends and the port is free again.
  public void StopListening() {
    listener.Close();
  }
  /// <summary>
  /// allDone is set before EndAccept so the loop also wakes when the listener was closed. Its next
  /// BeginAccept then throws and StartListening returns.
  /// </summary>
  private void AcceptCallback(IAsyncResult ar){
    // Signal the main thread to continue.
    allDone.Set();
    
    // Get the socket that handles the client request.
    Socket listener = (Socket) ar.AsyncState;
    Socket handler;
    try {
      handler = listener.EndAccept(ar);
    } catch (ObjectDisposedException) {
      return; // the listener was closed by the stop
    }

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
        int bytesRead = 0;
        try {
            // On a socket error bytesRead stays 0 and the connection is closed below, as for a
            // client that hung up.
            bytesRead = handler.EndReceive(ar);
        } catch (SocketException e) {
            Utility.AddLog(e.ToString());
        }

        if (bytesRead > 0) {
            // There  might be more data, so store the data received so far.

            char[] chars = new char[state.decoder.GetCharCount(state.buffer, 0, bytesRead)];
            // The decoder holds back a multi-byte character split across two 1024-byte reads and
            // emits it whole on the next read.
            state.sb.Append (chars, 0, state.decoder.GetChars(state.buffer, 0, bytesRead, chars, 0));
            // content may be more then 1 packet
            // Check for the brace that closes the request. If it is not there, read
            // more data.

            content = state.sb.ToString();
            // The whole accumulated text is rescanned after every read. Once it is complete no
            // further receive is posted, so bytes after the closing brace are never read.
            if (IsWholeRequest(content)) {

                // Read all data.....
                //Mobile read all data  and call Pos....
                CommonCode.POS_PC.Result objresult=Utility.RunServiceOnPos(content);
                
                Send(handler, JsonConvert.SerializeObject(objresult, Formatting.Indented));

            } else{
                // Not all data received. Get more.
                handler.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0,new AsyncCallback(ReadCallback), state);
            }
        } else {
            // The client closed or reset its side before a whole request came.
            handler.Close();
        }
    }
    // True once a '}' closes the outermost object; braces inside strings do not count.
    private static bool IsWholeRequest(string content) {
        // depth counts open braces outside strings. For {"a":{}} it returns true at the last '}';
        // a stray '}' before any '{' also returns true.
        int depth = 0;
        bool inString = false;
        for (int i = 0; i < content.Length; i++) {
            char c = content[i];
            if (inString) {
                // A backslash inside a string skips the next character, so \" does not end the
                // string.
                if (c == '\\') i++;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '{') depth++;
            else if (c == '}' && --depth <= 0) return true;
        }
        return false;
    }
    private void Send(Socket handler, String data) {
        // Convert the string data to byte data using UTF-8 encoding.
        byte[] byteData = Encoding.UTF8.GetBytes(data);
        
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
        // Runs even when EndSend failed, so every connection ends after its single reply.
        handler.Shutdown(SocketShutdown.Both);
        handler.Close();
      }

    }

}
