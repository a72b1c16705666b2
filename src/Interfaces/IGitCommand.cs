/*
 * Contract for one git operation run against a shared version-control context.
 */
using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
    public interface IGitCommand
    {
        bool Execute(VersionControlContextDto receiver, params object[] parameters);
    }
}
