using System.Collections.Generic;

namespace Matrox
{
    /// <summary>
    /// Runs the commands in one shell and returns its standard output lines; returns 0 when the
    /// shell ran.
    /// </summary>
    public delegate int ShellCommandDelegate(IList<string> commands, out List<string> response);
}
