/*
 * Callbacks for LibGit2Sharp operations: checkout, fetch and push progress, push errors, and the
 * start and end of repository operations. The bool-returning callbacks let the operation continue
 * when they return true, and GitHandlers always returns true. GitHandlers sends every message
 * through LogAction.
 */
using LibGit2Sharp.Handlers;
using LibGit2Sharp;
using System;
using System.Net;

namespace Bralavia.SourceVersionControl.Interfaces
{
  /// <summary>
  /// The credentials handler sends Domain\UserName, or UserName alone, or the password as the
  /// username when both are empty.
  /// </summary>
  public interface IGitHandlers
  {
    //Method CheckoutProgress
    void CheckoutProgress(string path, int completedSteps, int totalSteps);

    //Method PushStatusErrorEvent
    void PushStatusErrorEvent(PushStatusError pushStatusErrors);

    //Method PushTransferProgress
    bool PushTransferProgress(int current, int total, long bytes);

    //Methon RepositoryOperationCompletedEvent
    void RepositoryOperationCompletedEvent(RepositoryOperationContext context);

    //Method RepositoryOperationStartingEvent
    bool RepositoryOperationStartingEvent(RepositoryOperationContext context);

    //Method TransferProgress
    bool TransferProgress(TransferProgress progress);

    //Method GetCredentialsHandler
    CredentialsHandler GetCredentialsHandler(NetworkCredential gitCredentials);

    //with get 
    Action<string> LogAction { get; }
  }
}
