using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
  /// <summary>
  /// Holds one command and one context, then runs the command against that context.
  /// </summary>
  public interface ICommandInvoker
  {
    //Method SetCommand
    void SetCommand(ICommand command);

    //Method ExecuteCommand
    bool ExecuteCommand();

    //Method ExecuteCommand with parameters
    bool ExecuteCommand(params object[] parameters);

    //Method SetContext
    void SetContext(VersionControlContextDto context);

    //get context
    VersionControlContextDto Context { get; }
  }
}
