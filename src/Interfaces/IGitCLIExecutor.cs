/*
 * Runs git command-line arguments within a version control context, returning a string.
 */
using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface IGitCLIExecutor
  {
    //Method ExecuteGitCommand
    string ExecuteGitCommand(string arguments, VersionControlContextDto context);
  }
}
