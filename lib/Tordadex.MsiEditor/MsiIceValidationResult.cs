namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Where an ICE result points: a table, a column and the keys of a row, each may be empty.
    /// </summary>
    public class MsiIceValidationResult
    {
        public string Table { get; set; }

        public string Column { get; set; }

        public string[] Key { get; set; }
    }
}
