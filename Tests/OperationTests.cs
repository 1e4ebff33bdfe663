/*
 * Runs each service operation end to end against the service in the shared ServiceFixture and the
 * PosTerminal it talks to. Each test checks both the returned Result and the request fields that
 * PosTerminal.LastRequest recorded by tag. The constructor switches the fixture to TCP before each
 * test, and the serial test and the faulty-terminal theory change settings themselves through
 * service.Settings. The "service" collection makes test classes share one fixture and run one at a
 * time, because they share the service, its settings and LastRequest.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonCode.POS_PC;
using Microsoft.Win32;
using Xunit;

[Collection("service")]
public class OperationTests
{
    readonly ServiceFixture service;

    public OperationTests(ServiceFixture fixture)
    {
        service = fixture;
        service.UseTcp();
    }

    /// <summary>
    /// Expects an approved result with the terminal number and masked PAN that PosTerminal answers
    /// with, today's date as yyyyMMdd and a six-character time. It returns the result for further
    /// checks.
    /// </summary>
    static Result Approved(string json)
    {
        Result result = ServiceFixture.Send(json);
        Assert.Equal((int)Result.return_codes.RET_OK, result.ReturnCode);
        Assert.Equal("00012345", result.TerminalNo);
        Assert.Equal("603799******1234", result.PAN);
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), result.TransactionDate);
        Assert.Equal(6, result.TransactionTime.Length);
        return result;
    }

    [Fact]
    public void StartWritesTheDefaultsAndTheListenerOutlivesAResetAndAnswersWhatItCannotRunWithZero()
    {
        // The listener's defaults must already be in the registry: baud rate 9600, and the
        // listener port under WSERVICE.
        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\POSPC_SYRINOR");
        Assert.Equal(9600, key.GetValue("PC_PORT_BaudRate"));
        Assert.Equal(ServiceFixture.ListenerPort, key.OpenSubKey("WSERVICE").GetValue("PORT"));
        using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            client.Connect("127.0.0.1", ServiceFixture.ListenerPort);
            // Sends half a JSON object, then closes with a zero linger time, which resets the
            // connection instead of closing it gracefully. The listener must survive this and
            // answer the next calls.
            client.Send(Encoding.ASCII.GetBytes("{\"ServiceCode\":"));
            Thread.Sleep(200);
            client.LingerState = new LingerOption(true, 0);
        }
        Thread.Sleep(200);
        // An unknown service code and text that is not JSON are both expected back with ReturnCode
        // 0.
        Assert.Equal(0, ServiceFixture.Send("{\"ServiceCode\":\"99\",\"Amount\":\"1000\"}").ReturnCode);
        Assert.Equal(0, ServiceFixture.Send("no json here }").ReturnCode);
    }

    [Fact]
    public void Sale()
    {
        Result first = Approved("{\"ServiceCode\":\"1\",\"PcID\":\"7\",\"Amount\":\"12000\",\"PayerId\":\"42\"}");
        Assert.Equal("42", PosTerminal.LastRequest["04"]);
        Result second = Approved("{\"ServiceCode\":\"1\",\"Amount\":\"100\"}");
        Assert.Equal("7", first.PcID);
        // Two sales in a row must get consecutive trace and serial numbers from the terminal.
        Assert.Equal(int.Parse(first.TraceNumber) + 1, int.Parse(second.TraceNumber));
        Assert.Equal(long.Parse(first.SerialTransaction) + 1, long.Parse(second.SerialTransaction));
    }

    [Fact]
    public void BillPayment()
    {
        Approved("{\"ServiceCode\":\"4\",\"BillID\":\"1234567890123\",\"PayID\":\"120045\",\"MerchantMsg\":\"bill\"}");
        Assert.Equal("1234567890123", PosTerminal.LastRequest["05"]);
        Assert.Equal("120045", PosTerminal.LastRequest["06"]);
    }

    [Fact]
    public void PaymentToAnAccountShowsTheMessageAndSendsTheDataApart()
    {
        Result result = Approved("{\"ServiceCode\":\"2\",\"Amount\":\"5000\",\"AccountID\":\"9876543210\",\"MerchantMsg\":\"thanks\",\"MerchantadditionalData\":\"order 5\"}");
        Assert.Equal("9876543210", result.AccountNo);
        Assert.Equal("thanks", PosTerminal.LastRequest["08"]);
        Assert.Equal("order 5", PosTerminal.LastRequest["09"]);
    }

    [Fact]
    public void MultiPaymentAlsoWhenItComesSplitAfterAnInnerBrace()
    {
        Result result = Approved("{\"ServiceCode\":\"3\",\"TotalAmount\":\"3500\",\"PrintDetail\":\"1\",\"MerchantMsg\":\"multi\",\"MerchantadditionalData\":\"x\","
            + "\"RequestList\":[{\"AccountID\":\"111\",\"Amount\":\"1000\"},{\"AccountID\":\"222\",\"Amount\":\"2500\",\"PayerID\":\"9\"}]}");
        Assert.Equal("3500", result.TotalAmount);
        Assert.Equal("1", PosTerminal.LastRequest["13"]);
        Assert.Equal("multi", PosTerminal.LastRequest["08"]);
        // The same kind of multi-payment goes to Send in two pieces, cut right after the first
        // entry's closing brace. It must still come back approved with the full total.
        result = ServiceFixture.Send("{\"ServiceCode\":\"3\",\"TotalAmount\":\"3500\",\"RequestList\":[{\"AccountID\":\"111\",\"Amount\":\"1000\"}",
            ",{\"AccountID\":\"222\",\"Amount\":\"2500\"}]}");
        Assert.Equal((int)Result.return_codes.RET_OK, result.ReturnCode);
        Assert.Equal("3500", result.TotalAmount);
    }

    [Theory]
    [InlineData("5", "0")]
    [InlineData("6", "1")]
    public void ResellerCharge(string serviceCode, string cardType)
    {
        Approved("{\"ServiceCode\":\"" + serviceCode + "\",\"Amount\":\"20000\",\"AccountID\":\"55\"}");
        // Service codes 5 and 6 both send process code 05, with card types 0 and 1.
        Assert.Equal("05", PosTerminal.LastRequest["01"]);
        Assert.Equal(cardType, PosTerminal.LastRequest["10"]);
    }

    [Fact]
    public void CitizenCharge()
    {
        Approved("{\"ServiceCode\":\"7\",\"Amount\":\"30000\",\"PayerId\":\"3\"}");
        Assert.Equal("06", PosTerminal.LastRequest["01"]);
    }

    [Fact]
    public void PrintQRCode()
    {
        Approved("{\"ServiceCode\":\"8\",\"QRCode\":\"https://pay.example/q?id=1\"}");
        Assert.Equal("https://pay.example/q?id=1", PosTerminal.LastRequest["11"]);
    }

    [Fact]
    public void AnAmountAboveTheBalanceIsDeclined()
    {
        Result result = ServiceFixture.Send("{\"ServiceCode\":\"1\",\"Amount\":\"900000\"}");
        Assert.Equal((int)Result.return_codes.ERR_POS_FAILED_TRANSACTION, result.ReturnCode);
        Assert.Equal("51", result.ReasonCode);
        // A declined sale carries the reason code but no trace number.
        Assert.Equal("", result.TraceNumber);
    }

    [Fact]
    public void OverTheSerialPairASilentTerminalTimesOutAndTheStandInAnswers()
    {
        // Both ends of the serial pair sit in the fixture's folder: the service uses "pc", and
        // PosTerminal is started on "pos".
        service.Settings.Set_CommunicationType("SERIAL");
        service.Settings.Set_PC_PORT_Name(service.Folder + "/pc");
        service.Settings.Set_PC_PORT_ReadTimeout(500);
        // Nothing answers on the other end yet, so the read times out after 500 ms.
        Assert.Equal((int)Result.return_codes.ERR_PC_PORT_TIMEOUT_FOR_REC, ServiceFixture.Send("{\"ServiceCode\":\"1\",\"Amount\":\"1000\"}").ReturnCode);
        // Raised before the terminal starts, so its answer arrives well within the timeout.
        service.Settings.Set_PC_PORT_ReadTimeout(5000);
        PosTerminal.Start(new[] { "--serial", service.Folder + "/pos" });
        Thread.Sleep(300);
        Approved("{\"ServiceCode\":\"1\",\"Amount\":\"1000\"}");
    }

    /// <summary>A terminal that answers each request with the given bytes (null: never answers).</summary>
    [Theory]
    [InlineData(null, Result.return_codes.ERR_PC_PORT_TIMEOUT_FOR_REC)]
    [InlineData("003201002092000310022012000000000000957B", Result.return_codes.ERR_PC_INVALID_REC_PROCESS_CODE)]
    [InlineData("0032010020920003100220120000000000000000", Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA)]
    [InlineData("00", Result.return_codes.ERR_PC_INVALID_REC_SIZE)]
    [InlineData("refused", Result.return_codes.ERR_PC_TCP_SOCKET_FAILED)]
    public void AFaultyTerminalGivesItsCode(string reply, Result.return_codes expected)
    {
        // Port 0 lets the system pick a free port for the scripted terminal.
        TcpListener terminal = new TcpListener(IPAddress.Loopback, 0);
        terminal.Start();
        int port = ((IPEndPoint)terminal.LocalEndpoint).Port;
        // Stopping the listener before the call makes the connect fail.
        if (reply == "refused")
            terminal.Stop();
        else
            terminal.BeginAcceptTcpClient(accepted =>
            {
                TcpClient client = terminal.EndAcceptTcpClient(accepted);
                // The request is read once and discarded, and the scripted bytes are the only
                // reply.
                client.GetStream().Read(new byte[4096], 0, 4096);
                // With a null reply nothing is written, and the 1000 ms sleep outlasts the 500 ms
                // read timeout. "00" is too short for the 4-byte length head, so the closed stream
                // gives a size error.
                if (reply != null)
                    client.GetStream().Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                else
                    Thread.Sleep(1000);
                client.Close();
            }, null);
        service.Settings.Set_POS_TCP_PORT(port);
        service.Settings.Set_PC_PORT_ReadTimeout(500);
        Assert.Equal((int)expected, ServiceFixture.Send("{\"ServiceCode\":\"1\",\"Amount\":\"1000\"}").ReturnCode);
        // Stopping the listener frees its port before the next row.
        terminal.Stop();
    }
}
