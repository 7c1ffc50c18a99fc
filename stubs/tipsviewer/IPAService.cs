// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.ServiceModel;

namespace TipsViewer
{
    /// <summary>
    /// The tips contract as src/TipsServiceRef describes it (same name, namespace and actions), so
    /// that the program's client talks to this service.
    /// </summary>
    [ServiceContract(Name = "IPAService", Namespace = "http://tempuri.org/", CallbackContract = typeof(IPAServiceCallback))]
    public interface IPAService
    {
        [OperationContract(Action = "http://tempuri.org/IPAService/ShowMsiTableTips", ReplyAction = "http://tempuri.org/IPAService/ShowMsiTableTipsResponse")]
        FindAdviceResult[] ShowMsiTableTips(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList);

        [OperationContract(Action = "http://tempuri.org/IPAService/SubmitTableAdvice", ReplyAction = "http://tempuri.org/IPAService/SubmitTableAdviceResponse")]
        bool SubmitTableAdvice(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList, Advice advice);

        [OperationContract(Action = "http://tempuri.org/IPAService/GetMsiTables", ReplyAction = "http://tempuri.org/IPAService/GetMsiTablesResponse")]
        MsiTable[] GetMsiTables(string accessToken, string refreshToken, UserAccountType accountType);

        [OperationContract(Action = "http://tempuri.org/IPAService/GetUserPermissions", ReplyAction = "http://tempuri.org/IPAService/GetUserPermissionsResponse")]
        Permissions GetUserPermissions(string accessToken, string refreshToken, UserAccountType accountType);

        [OperationContract(Action = "http://tempuri.org/IPAService/Subscribe", ReplyAction = "http://tempuri.org/IPAService/SubscribeResponse")]
        bool Subscribe();

        [OperationContract(Action = "http://tempuri.org/IPAService/Unsubscribe", ReplyAction = "http://tempuri.org/IPAService/UnsubscribeResponse")]
        bool Unsubscribe();

        [OperationContract(Action = "http://tempuri.org/IPAService/Ping", ReplyAction = "http://tempuri.org/IPAService/PingResponse")]
        string Ping(string name);
    }
}
