namespace Tordadex.MsiEditor.ActiveScripting
{
    /// <summary>
    /// A named value of a scriptlet. When the scriptlet runs, the script finds it in its
    /// <c>Properties</c> dictionary under <see cref="Name"/>.
    /// </summary>
    public class ScriptProperty
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
