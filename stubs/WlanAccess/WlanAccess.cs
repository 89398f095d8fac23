// Stand-in for the WlanAccess library, of which the project names only the namespace (a using in
// SolriTor/src/HostednetworkInfo.cs) and calls nothing. A namespace with no types does not
// travel between assemblies, so SolriTor.csproj compiles this file itself.
namespace WlanAccess
{
}
