namespace Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure
{
    /// <summary>
    /// The lookup configuration (LookupConfig.xml): which columns of the standard tables refer to
    /// which tables.
    /// </summary>
    public class LookupConfig
    {
    }
}
