using System.ServiceModel;
using System.ServiceModel.Web;
using CommonCode.POS_PC;

namespace WCFServiceLibrary
{
    [ServiceContract]
    public interface IPOSPC
    {
        /// <summary>POST /bpmpospc/RunServiceOnPos with a SyrinorService as the JSON body.</summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Result RunServiceOnPos(SyrinorService request);

        /// <summary>A browser's CORS preflight; CorsEnabledServiceHost adds the headers.</summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Preflight();
    }

    /// <summary>The web service front door: the same dispatch as the socket listener.</summary>
    public class POSPC : IPOSPC
    {
        public Result RunServiceOnPos(SyrinorService request)
        {
            return Utility.CallService(request, (short)OP_Type.WEB_SERVICE);
        }

        public void Preflight()
        {
        }
    }
}
