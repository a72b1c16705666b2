/*
 * Waits up to the given seconds for an action, throwing if unfinished.
 */
using System;

namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface ITaskServices
  {
    void RunWithTimeout(int timeoutSeconds, Action taskProcess);
  }
}
