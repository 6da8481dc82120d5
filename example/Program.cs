// Example host: does SSIS's part for the task, so that it can be run from a command line.
using System;
using System.ComponentModel;
using Microsoft.SqlServer.Dts.Runtime;

namespace DownloadMailTask.Example;

internal class Program : IDTSComponentEvents
{
    private static int Main(string[] args)
    {
        var task = new DownloadMailTask();
        foreach (var arg in args)
        {
            // The limit of 2 keeps any further '=' in the value, e.g. "Password=a=b" gives
            // "Password" and "a=b".
            var pair = arg.Split(new[] { '=' }, 2);
            var property = TypeDescriptor.GetProperties(task)[pair[0]];
            // The property's converter turns the invariant text into the property's type, e.g.
            // "Port=995" becomes the int 995 and "WriteOptions=OverwriteExisting" the enum value.
            property.SetValue(task, property.Converter.ConvertFromInvariantString(pair[1]));
        }

        var events = new Program();
        // Execute runs only when validation succeeds. Connections, variables and log are passed as
        // null.
        var result = task.Validate(null, null, events, null);
        if (result == DTSExecResult.Success)
            result = task.Execute(null, null, events, null, null);
        Console.WriteLine(result);
        // Gives exit code 0 for success and 1 for any other result.
        return result == DTSExecResult.Success ? 0 : 1;
    }

    public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
    {
        Console.WriteLine("Error: " + description);
    }

    /// <summary>
    /// Prints each message and leaves fireAgain unchanged.
    /// </summary>
    public void FireInformation(int informationCode, string subComponent, string description, string helpFile,
                                int helpContext, ref bool fireAgain)
    {
        Console.WriteLine(description);
    }
}
