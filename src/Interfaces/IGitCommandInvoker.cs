/*
 * Holds a command and a context, runs the command against the context with optional parameters,
 * and reports its success.
 */
using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
    public interface IGitCommandInvoker
    {
        VersionControlContextDto Context { get;}
        bool ExecuteCommand();
        bool ExecuteCommand(params object[] parameters);
        void SetCommand(IGitCommand command);
        void SetContext(VersionControlContextDto context);
    }
}
