namespace ZalreNix.BrirariaEverywhere {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="www.briraria.info/QueryService", ConfigurationName="BrirariaEverywhere.IQueryService")]
    public interface IQueryService {
        
        [System.ServiceModel.OperationContractAttribute(Action="www.briraria.info/QueryService/IQueryService/Execute", ReplyAction="www.briraria.info/QueryService/IQueryService/ExecuteResponse")]
        ZalreNix.BrirariaEverywhere.ExecuteResponse Execute(ZalreNix.BrirariaEverywhere.ExecuteRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="www.briraria.info/QueryService/IQueryService/Execute", ReplyAction="www.briraria.info/QueryService/IQueryService/ExecuteResponse")]
        System.Threading.Tasks.Task<ZalreNix.BrirariaEverywhere.ExecuteResponse> ExecuteAsync(ZalreNix.BrirariaEverywhere.ExecuteRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="www.briraria.info/QueryService/IQueryService/GetLastErrorMsg", ReplyAction="www.briraria.info/QueryService/IQueryService/GetLastErrorMsgResponse")]
        ZalreNix.BrirariaEverywhere.GetLastErrorMsgResponse GetLastErrorMsg(ZalreNix.BrirariaEverywhere.GetLastErrorMsgRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="www.briraria.info/QueryService/IQueryService/GetLastErrorMsg", ReplyAction="www.briraria.info/QueryService/IQueryService/GetLastErrorMsgResponse")]
        System.Threading.Tasks.Task<ZalreNix.BrirariaEverywhere.GetLastErrorMsgResponse> GetLastErrorMsgAsync(ZalreNix.BrirariaEverywhere.GetLastErrorMsgRequest request);
    }
}
