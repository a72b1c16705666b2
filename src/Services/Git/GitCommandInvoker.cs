using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    /// <summary>
    /// Holds one current command and one context; setting a new command replaces the previous one,
    /// so calls on a single instance must not interleave.
    /// </summary>
    public class GitCommandInvoker: IGitCommandInvoker
    {
        //Invoker
        private IGitCommand _command;
        private VersionControlContextDto _receiver;

        /// <summary>
        /// Receiver
        /// </summary>
        public VersionControlContextDto Context { get { return _receiver; } }

        /// <summary>
        /// Set Context
        /// </summary>
        /// <param name="context"></param>
        public void SetContext(VersionControlContextDto context)
        {
            _receiver = context;
        }

        /// <summary>
        /// Set the command to invoke
        /// </summary>
        /// <param name="command"></param>
        public void SetCommand(IGitCommand command)
        {
            _command = command;
        }

        /// <summary>
        /// Execute command
        /// </summary>
        public bool ExecuteCommand()
        {
            // Throws if no command has been set; the context may still be null when SetContext was
            // never called.
            return _command.Execute(_receiver);
        }

        /// <summary>
        /// Execute command with params
        /// </summary>
        /// <param name="parameters"></param>
        public bool ExecuteCommand(params object[] parameters)
        {
            // Parameters are passed through untyped, so their order and types must match what the
            // current command expects.
            return _command.Execute(_receiver, parameters);
        }
    }
}
