/*
 * Implements ISimpleLogger with every method left empty, so all messages, exceptions and format
 * arguments are dropped and nothing is written anywhere. It can be supplied wherever an
 * ISimpleLogger is required but no log output is wanted.
 */
using System;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class MockSimpleLogger : ISimpleLogger
    {
        public void CreateDebug(object message)
        {

        }

        public void CreateDebugWithException(object message, Exception exception)
        {

        }

        /// <summary>
        /// The format string is never applied to its arguments, so a mismatched format or a null
        /// argument array raises no error here.
        /// </summary>
        public void CreateDebugWithFormat(string format, params object[] args)
        {

        }

        public void CreateError(object message)
        {

        }

        public void CreateErrorWithException(object message, Exception exception)
        {

        }

        public void CreateErrorWithFormat(string format, params object[] args)
        {

        }

        public void CreateFatal(object message)
        {

        }

        public void CreateFatalWithException(object message, Exception exception)
        {

        }

        public void CreateFatalWithFormat(string format, params object[] args)
        {

        }

        public void CreateInfo(object message)
        {

        }

        public void CreateInfoWithException(object message, Exception exception)
        {

        }

        public void CreateInfoWithFormat(string format, params object[] args)
        {

        }

        public void CreateWarn(object message)
        {

        }

        public void CreateWarnWithException(object message, Exception exception)
        {

        }

        public void CreateWarnWithFormat(string format, params object[] args)
        {

        }
    }
}
