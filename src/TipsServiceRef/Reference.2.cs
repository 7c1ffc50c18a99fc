namespace Tordadex.MsiEditor.Wpf.TipsServiceRef
{
	[System.ServiceModel.ServiceContractAttribute(ConfigurationName="TipsServiceRef.IPAService", CallbackContract=typeof(IPAServiceCallback))]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	public interface IPAService
	{
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/ShowMsiTableTips", ReplyAction="http://tempuri.org/IPAService/ShowMsiTableTipsResponse")]
		Tordadex.MsiEditor.Wpf.TipsServiceRef.FindAdviceResult[] ShowMsiTableTips(string accessToken, string refreshToken, Tordadex.MsiEditor.Wpf.TipsServiceRef.UserAccountType accountType, string applicationCode, string[] msiTableNameList);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/SubmitTableAdvice", ReplyAction="http://tempuri.org/IPAService/SubmitTableAdviceResponse")]
		bool SubmitTableAdvice(string accessToken, string refreshToken, Tordadex.MsiEditor.Wpf.TipsServiceRef.UserAccountType accountType, string applicationCode, string[] msiTableNameList, Tordadex.MsiEditor.Wpf.TipsServiceRef.Advice advice);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/GetMsiTables", ReplyAction="http://tempuri.org/IPAService/GetMsiTablesResponse")]
		Tordadex.MsiEditor.Wpf.TipsServiceRef.MsiTable[] GetMsiTables(string accessToken, string refreshToken, Tordadex.MsiEditor.Wpf.TipsServiceRef.UserAccountType accountType);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/GetUserPermissions", ReplyAction="http://tempuri.org/IPAService/GetUserPermissionsResponse")]
		Tordadex.MsiEditor.Wpf.TipsServiceRef.Permissions GetUserPermissions(string accessToken, string refreshToken, Tordadex.MsiEditor.Wpf.TipsServiceRef.UserAccountType accountType);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/Subscribe", ReplyAction="http://tempuri.org/IPAService/SubscribeResponse")]
		bool Subscribe();
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/Unsubscribe", ReplyAction="http://tempuri.org/IPAService/UnsubscribeResponse")]
		bool Unsubscribe();
		
		[System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPAService/Ping", ReplyAction="http://tempuri.org/IPAService/PingResponse")]
		string Ping(string name);
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	public interface IPAServiceCallback
	{
		
		[System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IPAService/OnShowTips")]
		void OnShowTips(Tordadex.MsiEditor.Wpf.TipsServiceRef.FindAdviceResult[] tips);
	}
}
