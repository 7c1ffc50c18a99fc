namespace Tordadex.MsiEditor.Lookup.MsiStandartTables
{
    /// <summary>
    /// Bits of the Attributes column of the Component table. <see cref="File"/> is the key path
    /// kind that has neither the Registry nor the ODBCDataSource bit.
    /// </summary>
    public enum ComponentAttributes
    {
        File = 0,
        SourceOnly = 1,
        Optional = 2,
        Registry = 4,
        SharedDllReferenceCount = 8,
        Permanent = 16,
        ODBCDataSource = 32,
        Transitive = 64,
        NeverOverwrite = 128,
        TestedBinaryFor64BitApp = 256,
        Disable64BitRedirection = 512,
        UninstallAfterRemove = 1024,
        SharePermanent = 2048
    }
}
