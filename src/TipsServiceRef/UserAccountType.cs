namespace Tordadex.MsiEditor.Wpf.TipsServiceRef
{
    /// <summary>
    /// The kind of account whose tokens are sent to the tips service; a data contract of the
    /// service's entities namespace. Only the value the program sends is declared.
    /// </summary>
    [global::System.Runtime.Serialization.DataContractAttribute(Name="UserAccountType", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public enum UserAccountType
    {
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Google = 0,
    }
}
