namespace Tordadex.MsiEditor.Schema
{
    /// <summary>
    /// A code page that a package can declare.
    /// </summary>
    public class CodePage
    {
        public CodePage(int code)
        {
            this.Code = code;
        }

        public int Code { get; private set; }
    }
}
