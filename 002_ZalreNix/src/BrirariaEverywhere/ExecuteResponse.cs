using System.CodeDom.Compiler;
using System.ServiceModel;

namespace ZalreNix.BrirariaEverywhere
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "ExecuteResponse", WrapperNamespace = "www.briraria.info/QueryService", IsWrapped = true)]
    public class ExecuteResponse
    {

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 0)]
        public int ExecuteResult;

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 1)]
        public string response;

        public ExecuteResponse()
        {
        }

        public ExecuteResponse(int ExecuteResult, string response)
        {
            this.ExecuteResult = ExecuteResult;
            this.response = response;
        }
    }
}
