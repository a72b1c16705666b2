using LibGit2Sharp;
using System;
using System.Threading.Tasks;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
  /// <summary>
  /// Runs a synchronous action on the thread pool and bounds the wait for it.
  /// </summary>
  public class TaskServices : ITaskServices
  {
    private readonly int? _timeoutSeconds;

    //Constructor
    public TaskServices()
    { }

    //Constructor with timeoutSeconds
    public TaskServices(int timeoutSeconds)
    {
      // When set, this value replaces the timeout passed to RunWithTimeout.
      _timeoutSeconds = timeoutSeconds;
    }

    //Method RunWithTimeout
    public void RunWithTimeout(int timeoutSeconds, Action taskProcess)
    {
      //Run synchronous process in an separated thread
      Task workCompleted = Task.Run(taskProcess);
      // Wait only stops waiting; the task is not cancelled and may keep running after the
      // exception.
      workCompleted.Wait(TimeSpan.FromSeconds(_timeoutSeconds ?? timeoutSeconds));

      //Check if the process completed in time
      if (!workCompleted.IsCompleted || workCompleted.IsCanceled)
      {
        // The exception is a LibGit2SharpException, so callers can handle a timeout like any other
        // Git failure.
        throw new LibGit2SharpException($" Process cancelled by timeout after '{_timeoutSeconds ?? timeoutSeconds}' seconds.");
      }
    }
  }
}
