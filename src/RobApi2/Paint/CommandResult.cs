/*
 * Holds one command outcome in one of two forms. It is either backed by a controller resource,
 * whose serial, result code and data are read on each access, or built locally from a result code
 * alone. A locally built result has an empty serial and empty data.
 */
using DRAVEVIO.Robotics.RobApi2.Parser;
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class CommandResult 
    {
        private Resource _resource;
        /// <summary>
        /// Used only when the result was built without a resource.
        /// </summary>
        private CommandResultCode _commandResultCode;

        public CommandResult(Resource resource) 
        {
            _resource = resource;
        }

        public CommandResult(CommandResultCode commandResultCode) 
        {
            _commandResultCode = commandResultCode;
        }

        public string Serial
        {
            get
            {
                if (_resource == null)
                    return string.Empty;

                ResourceProperty property = _resource.GetResourceProperty("serial");
                if (property != null)
                {
                    return property.Value;
                }
                return string.Empty;
            }
        }

  
        /// <summary>
        /// For a resource-backed result, the numeric result property is cast to CommandResultCode,
        /// so a number with no named member still yields that raw value. int.Parse throws on
        /// non-numeric text, and a missing property gives ResourceUnavailable.
        /// </summary>
        public CommandResultCode Result
        {
            get
            {
                if (_resource == null)
                    return _commandResultCode;

                ResourceProperty property = _resource.GetResourceProperty("result");
                if (property != null)
                {
                    return (CommandResultCode)(int.Parse(property.Value));
                }
                return CommandResultCode.ResourceUnavailable;
            }
        }

        public string Data 
        { 
            get
            {
                if (_resource == null)
                    return string.Empty;

                ResourceProperty property = _resource.GetResourceProperty("data");
                if (property != null)
                {
                    return property.Value;
                }
                return string.Empty;
            }
        }

        public override string ToString() 
        {
            return String.Format("result:[ serial:{0}, result:{1}, data:{2} ]",
                                            Serial, 
                                            Result, 
                                            Data);
        }

        /// <summary>
        /// Only Ok counts as success; Timeout, CommandFailed and every other code do not.
        /// </summary>
        public bool Success 
        {
            get { return Result == CommandResultCode.Ok; }
        }
    }
}
