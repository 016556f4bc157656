/*
 * Declares delegates for start, finish and error notifications in two forms: one identifies the
 * sender by a MethodBase, and the form suffixed 2 identifies it by a source string.
 */
using System.Reflection;

namespace Valbeto.ReportingETL
{
    public delegate void StartingEventHandler(MethodBase sender, StartingEventArgs args);

    public delegate void StartingEventHandler2(string source, StartingEventArgs args);

    public delegate void FinishedEventHandler(MethodBase sender, FinishedEventArgs args);

    public delegate void FinishedEventHandler2(string source, FinishedEventArgs args);

    public delegate void ErrorEventHandler(MethodBase sender, ErrorEventArgs args);

    public delegate void ErrorEventHandler2(string source, ErrorEventArgs args);
}
