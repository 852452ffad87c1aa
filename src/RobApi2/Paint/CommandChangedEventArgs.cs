/*
 * Event data that carries the command result list current at a command resource change, passed
 * through as given.
 */
using System;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class CommandChangedEventArgs : System.EventArgs
    {
        private IEnumerable<CommandResult> _resultList;

        public CommandChangedEventArgs(IEnumerable<CommandResult> resultList)
        {
            _resultList = resultList;
        }

        public IEnumerable<CommandResult> ResultList
        {
            get
            {
                return _resultList;
            }
        }


    }
}
