using System.Runtime.InteropServices;

namespace TelneBex.Infrastructure;

/// <summary>The shell's ShellLink COM class, used to write .lnk shortcuts.</summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class CShellLink
{
}
