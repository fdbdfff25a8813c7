using System.CodeDom.Compiler;
using System.ServiceModel;
namespace ZalreNix.BrirariaEverywhere
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "Execute", WrapperNamespace = "www.briraria.info/QueryService", IsWrapped = true)]
    public class ExecuteRequest
    {

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 0)]
        public string host;

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 1)]
        public string port;

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 2)]
        public string db;

        [MessageBodyMemberAttribute(Namespace = "www.briraria.info/QueryService", Order = 3)]
        public string request;

        public ExecuteRequest()
        {
        }

        public ExecuteRequest(string host, string port, string db, string request)
        {
            this.host = host;
            this.port = port;
            this.db = db;
            this.request = request;
        }
    }
}
