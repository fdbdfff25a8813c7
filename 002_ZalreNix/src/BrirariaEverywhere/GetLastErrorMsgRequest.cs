using System.CodeDom.Compiler;
using System.ServiceModel;
namespace ZalreNix.BrirariaEverywhere
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "GetLastErrorMsg", WrapperNamespace = "www.briraria.info/QueryService", IsWrapped = true)]
    public class GetLastErrorMsgRequest
    {
    }
}
