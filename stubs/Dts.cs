// Stand-in for SSIS's runtime types, which can't be had here: only the members that are called.
using System;

namespace Microsoft.SqlServer.Dts.Runtime;

public enum DTSExecResult
{
    Success,
    Failure
}

public class Connections { }

public class VariableDispenser { }

public interface IDTSLogging { }

/// <summary>
/// Holds only FireError and FireInformation; the SSIS interface also declares others, such as
/// FireWarning and FireProgress.
/// </summary>
public interface IDTSComponentEvents
{
    void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext);

    void FireInformation(int informationCode, string subComponent, string description, string helpFile,
                         int helpContext, ref bool fireAgain);
}

public class DtsTaskAttribute : Attribute
{
    public string DisplayName { get; set; }
    public string IconResource { get; set; }
    public string UITypeName { get; set; }
}

public abstract class Task
{
    public abstract DTSExecResult Execute(Connections connections, VariableDispenser variableDispenser,
                                          IDTSComponentEvents componentEvents, IDTSLogging log,
                                          object transaction);

    public abstract DTSExecResult Validate(Connections connections, VariableDispenser variableDispenser,
                                           IDTSComponentEvents componentEvents, IDTSLogging log);
}
