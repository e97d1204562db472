using System;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Progress of a job. Serializable, because a worker raises it in its own AppDomain.
    /// </summary>
    [Serializable]
    public class ACLMProgressChangedEventArgs : EventArgs
    {
        private readonly string _details;
        private readonly int _progressPercentage;
        private readonly object _userState;

        public ACLMProgressChangedEventArgs(string details, int progressPercentage, object userState)
        {
            _details = details;
            _progressPercentage = progressPercentage;
            _userState = userState;
        }

        public string ACLMEventDetails
        {
            get { return _details; }
        }

        public int ProgressPercentage
        {
            get { return _progressPercentage; }
        }

        public object UserState
        {
            get { return _userState; }
        }
    }

    /// <summary>
    /// Completion of a job: the error it ended with, if any, and whether it was cancelled.
    /// Serializable, because a worker raises it in its own AppDomain.
    /// </summary>
    [Serializable]
    public class ACLMCompletedEventArgs : EventArgs
    {
        private readonly Exception _error;
        private readonly bool _cancelled;
        private readonly object _userState;

        public ACLMCompletedEventArgs(Exception error, bool cancelled, object userState)
        {
            _error = error;
            _cancelled = cancelled;
            _userState = userState;
        }

        public Exception Error
        {
            get { return _error; }
        }

        public bool Cancelled
        {
            get { return _cancelled; }
        }

        public object UserState
        {
            get { return _userState; }
        }
    }
}
