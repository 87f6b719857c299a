/*
 * Contracts for running SQL text and importing a script file; both report success as a bool and
 * are disposable.
 */
using System;

namespace SqlScriptRunner
{
    public interface IScriptRunner: IDisposable
    {
        bool Run(string script);
        bool Run(string[] scripts);
    }

    public interface IScriptImporter : IDisposable
    {
        bool Import(string scriptFile);
    }
}
