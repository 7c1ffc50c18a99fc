using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tordadex.MsiEditor.Tests")]
