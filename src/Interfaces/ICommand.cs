/*
 * Runs one action against a version control context with optional arguments, returning a bool.
 */
using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface ICommand
  {
    //Execute Method
    bool Execute(VersionControlContextDto receiver, params object[] parameters);
  }
}
