using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Brimeto.Zenlelix.IO.Tests")]
