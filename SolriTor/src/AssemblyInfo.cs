using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Security.Tests")]
