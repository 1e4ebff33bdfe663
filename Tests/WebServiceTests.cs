using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonCode.POS_PC;
using Newtonsoft.Json;
using Xunit;

[Collection("service")]
public class WebServiceTests
{
    readonly ServiceFixture service;

    public WebServiceTests(ServiceFixture fixture)
    {
        service = fixture;
        service.UseTcp();
    }

    static HttpWebResponse Call(string method, string body)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + ServiceFixture.WebPort + "/bpmpospc/RunServiceOnPos");
        request.Method = method;
        // An Origin header makes each call a cross-origin request.
        request.Headers["Origin"] = "http://shop.example";
        if (body != null)
        {
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.GetRequestStream().Write(bytes, 0, bytes.Length);
        }
        return (HttpWebResponse)request.GetResponse();
    }

    static Result Post(string body)
    {
        using (HttpWebResponse response = Call("POST", body))
        {
            Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
            return JsonConvert.DeserializeObject<Result>(new StreamReader(response.GetResponseStream()).ReadToEnd());
        }
    }

    [Fact]
    public void WebModeAnswersPostAndPreflightWithCorsAndTheStopClosesItOrTheListenerAndMovesTheLog()
    {
        // RunningService 1 selects web mode instead of the socket listener.
        service.Settings.Set_RunningService(1);
        TestService web = new TestService();
        web.RunOnStart();
        try
        {
            Assert.Equal((int)Result.return_codes.ERR_PC_INVALID_AMOUNT, Post("{\"ServiceCode\":\"1\",\"Amount\":\"\"}").ReturnCode);
            Result sale = Post("{\"ServiceCode\":\"1\",\"Amount\":\"1500\"}");
            Assert.Equal((int)Result.return_codes.RET_OK, sale.ReturnCode);
            Assert.NotEqual("", sale.TraceNumber);
            // A preflight OPTIONS request has no body. It must still get 200 and the CORS headers.
            using (HttpWebResponse preflight = Call("OPTIONS", null))
            {
                Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
                Assert.Contains("POST", preflight.Headers["Access-Control-Allow-Methods"]);
                Assert.Contains("Content-Type", preflight.Headers["Access-Control-Allow-Headers"]);
            }
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the web host open for
            // later tests.
            web.RunOnStop();
        }
        Assert.Throws<WebException>(() => Call("POST", "{}"));
        // Stopping renames POSPC.LOG to a name holding an 8-character and a 6-character stamp.
        Assert.False(File.Exists(service.Folder + "/log/POSPC.LOG"));
        Assert.NotEmpty(Directory.GetFiles(service.Folder + "/log", "POSPC_???????? ??????.LOG"));
        // The service is switched back to listener mode. After the stop, the listener refuses
        // connections until Start runs again.
        service.Settings.Set_RunningService(0);
        service.Service.RunOnStop();
        Assert.Throws<SocketException>(() => ServiceFixture.Send("{}"));
        service.Start();
        Assert.Equal(0, ServiceFixture.Send("{}").ReturnCode);
    }
}
