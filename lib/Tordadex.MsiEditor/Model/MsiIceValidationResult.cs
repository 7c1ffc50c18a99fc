namespace Tordadex.MsiEditor.Model
{
    /// <summary>
    /// One message of an ICE: which ICE, its type (Error, Warning, Info or Failure), the text,
    /// the help location and the validation module that holds the ICE.
    /// </summary>
    public class MsiIceValidationResult : Tordadex.MsiEditor.MsiIceValidationResult
    {
        public string Ice { get; set; }

        public string Type { get; set; }

        public string Description { get; set; }

        public string Help { get; set; }

        public string Cub { get; set; }
    }
}
