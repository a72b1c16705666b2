using LibGit2Sharp.Handlers;
using LibGit2Sharp;
using System;
using System.Net;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
  /// <summary>
  /// Logs Git clone, fetch, checkout and push progress through the injected log action and builds
  /// LibGit2Sharp credential callbacks.
  /// </summary>
  public class GitHandlers : IGitHandlers
  {
    private const string CONST_COMPLETED = "Completed.";
    private const int CONST_EACH_LOG_MESSAGE = 500;
    private bool oneTimeTransferProgressMessage = false;
    private bool oneTimeIndexingProgressMessage = false;
    private readonly Action<string> _logAction;
    private readonly IBytesFormatService _bytesFormatService;

    //Constructor with logAction and bytesFormatService
    public GitHandlers(Action<string> logAction, IBytesFormatService bytesFormatService)
    {
      _logAction = logAction;
      LogAction = logAction;
      _bytesFormatService = bytesFormatService;
    }

    //LogAction with get
    public Action<string> LogAction { get; }

    //Method CheckoutProgress
    public void CheckoutProgress(string path, int completedSteps, int totalSteps)
    {
      var _message = string.Empty;

      //Validate if completedSteps and totalSteps are bigger than zero
      if (completedSteps > 0 && totalSteps > 0)
      {
        // The step counter is always logged; the completed text is added only on the final step.
        if (completedSteps == totalSteps)
        {
          _message = CONST_COMPLETED;
        }

        _logAction($"GIT - {nameof(CheckoutProgress)} ({completedSteps}/{totalSteps}). Path : {path}. {_message}");
      }
    }

    //Method PushTransferProgress
    public bool PushTransferProgress(int current, int total, long bytes)
    {
      var _message = string.Empty;

      //Validate if current and total are bigger than zero
      if (current > 0 && total > 0)
      {
        if (current == total)
        {
          _message = CONST_COMPLETED;
        }

        _logAction($"GIT - PushProgress ({current}/{total})[{_bytesFormatService.SizeSuffix(bytes)}] {_message}");
      }

      // LibGit2Sharp cancels the push when this returns false, so it always returns true.
      return true;
    }

    //Method PushStatusErrorEvent
    public void PushStatusErrorEvent(PushStatusError pushStatusErrors)
    {
      _logAction($"ERROR : GIT Error Push. Error:{pushStatusErrors.Message}.");
    }

    //Method RepositoryOperationStartingEvent
    public bool RepositoryOperationStartingEvent(RepositoryOperationContext context)
    {
      // Re-armed at the start of every operation so each operation can log its own completion line
      // for transfer and indexing.
      oneTimeTransferProgressMessage = true;
      oneTimeIndexingProgressMessage = true;

      _logAction($"GIT Start operation. RemoteUrl:{context.RemoteUrl}), RepoPath:{context.RepositoryPath}.");

      // Returning false would stop the operation before it starts.
      return true;
    }

    //Method RepositoryOperationCompletedEvent
    public void RepositoryOperationCompletedEvent(RepositoryOperationContext context)
    {
      _logAction($"GIT Completed operation. RemoteUrl:{context.RemoteUrl}), RepoPath:{context.RepositoryPath}.");
    }

    //Method TransferProgress
    public bool TransferProgress(TransferProgress progress)
    {
      var _message = string.Empty;

      var total = progress.TotalObjects;
      var received = progress.ReceivedObjects;
      var indexed = progress.IndexedObjects;

      // && binds tighter than ||, so the first object and every 500th always log, and the total
      // logs while the flag is set. For example, with 1200 objects it logs at 1, 500, 1000 and
      // 1200.
      if (received == 1 ||
        (oneTimeTransferProgressMessage && received == total || received % CONST_EACH_LOG_MESSAGE == 0))
      {
        if (received == total)
        {
          // Cleared so that later callbacks reporting the same total do not log completion again
          // through this branch.
          oneTimeTransferProgressMessage = false;
          _message = CONST_COMPLETED;
        }

        _logAction($"GIT - {nameof(TransferProgress)} ({received} received / {total} total). {_message}");
      }

      // Indexing follows the same rule as receiving, but it has its own flag and message because
      // both counts reach the total at different times.
      _message = string.Empty;
      if (indexed == 1 ||
        (oneTimeIndexingProgressMessage && indexed == total || indexed % CONST_EACH_LOG_MESSAGE == 0))
      {
        if (indexed == total)
        {
          oneTimeIndexingProgressMessage = false;
          _message = CONST_COMPLETED;
        }

        _logAction($"GIT - IndexingProgress ({indexed} indexed / {total} total). {_message}");
      }

      // Returning false would cancel the transfer.
      return true;
    }

    //Method GetCredentialsHandler
    public CredentialsHandler GetCredentialsHandler(NetworkCredential gitCredentials)
    {
      // The credentials are read each time the callback runs, so the caller must keep the object
      // filled until the operation ends.
      return (url, fromUrl, types) =>
      {
        // Only username/password authentication uses the given values; any other requested type
        // gets DefaultCredentials.
        if ((types & SupportedCredentialTypes.UsernamePassword) == SupportedCredentialTypes.UsernamePassword)
        {
          UsernamePasswordCredentials credentials = new UsernamePasswordCredentials();

          //Validate if the user has Domain and UserName
          if (string.IsNullOrEmpty(gitCredentials.Domain) && string.IsNullOrEmpty(gitCredentials.UserName))
          {
            //In this case, "gitCredentials.Password" must be Token, or it can be ignored.
            credentials.Username = gitCredentials.Password;
          }
          else if (string.IsNullOrEmpty(gitCredentials.Domain))
          {
            credentials.Username = gitCredentials.UserName;
          }
          else
          {
            // Domain "D" and user "U" give the user name "D\U".
            credentials.Username = $"{gitCredentials.Domain}\\{gitCredentials.UserName}";
          }

          //The password is the Token or if empty, ignore this parameter.
          credentials.Password = gitCredentials.Password;

          return credentials;
        }

        return new DefaultCredentials();
      };
    }
  }
}
