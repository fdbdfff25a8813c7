/*
 * Client proxy for IQueryService: each method wraps its arguments in a request message, sends it
 * through the channel and splits the reply into the returned int result and an out string.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZalreNix.BrirariaEverywhere
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class QueryServiceClient : ClientBase<IQueryService>
    {

        public QueryServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public int Execute(string host, string port, string db, string request, out string response)
        {
            // host, port and db are passed on unchanged; how they are used is up to the service.
            ExecuteResponse retVal = Channel.Execute(new ExecuteRequest(host, port, db, request));
            response = retVal.response;
            return retVal.ExecuteResult;
        }

        public int GetLastErrorMsg(out string msg)
        {
            GetLastErrorMsgResponse retVal = Channel.GetLastErrorMsg(new GetLastErrorMsgRequest());
            msg = retVal.msg;
            return retVal.GetLastErrorMsgResult;
        }
    }
}
