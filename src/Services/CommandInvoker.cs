/*
 * Holds one command and one context, and runs the command against that context. SetContext and
 * SetCommand must both be called before either ExecuteCommand overload. Each overload returns
 * whatever the command's Execute returns.
 */
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services
{
    public class CommandInvoker : ICommandInvoker
    {
        private ICommand _command;
        private VersionControlContextDto _receiver;
        public VersionControlContextDto Context => _receiver;
        public void SetContext(VersionControlContextDto context)
        {
            _receiver = context;
        }

        public void SetCommand(ICommand command)
        {
            _command = command;
        }

        public bool ExecuteCommand()
        {
            return _command.Execute(_receiver);
        }

        /// <summary>
        /// The parameters go to the command unchanged, so their order and types must match what
        /// that command's OnExecute casts them to.
        /// </summary>
        public bool ExecuteCommand(params object[] parameters)
        {
            return _command.Execute(_receiver, parameters);

        }

    }
}
