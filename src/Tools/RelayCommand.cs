/*
 * A DelegateCommand for parameterless actions; the command parameter is ignored.
 */
using System;

namespace WELRALIX_Tools
{
    public class RelayCommand : DelegateCommand
    {
        public RelayCommand(Action execute) : base(o => execute())
        {
        }
    }
}
