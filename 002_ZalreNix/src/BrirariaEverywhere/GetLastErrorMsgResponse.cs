using System.CodeDom.Compiler;
using System.ServiceModel;

namespace ZalreNix.BrirariaEverywhere
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "GetLastErrorMsgResponse", WrapperNamespace = "www.briraria.info/QueryService", IsWrapped = true)]
    public class GetLastErrorMsgResponse
    {

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 0)]
        public int GetLastErrorMsgResult;

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 1)]
        public string msg;

        public GetLastErrorMsgResponse()
        {
        }

        public GetLastErrorMsgResponse(int GetLastErrorMsgResult, string msg)
        {
            this.GetLastErrorMsgResult = GetLastErrorMsgResult;
            this.msg = msg;
        }
    }
}
