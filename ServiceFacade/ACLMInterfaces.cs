using System;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Application and data driver update, implemented by ActiveCheckManager and by the update
    /// worker that the config file names.
    /// </summary>
    public interface IUpdate
    {
        event EventHandler<ACLMProgressChangedEventArgs> UpdateAppProgressChanged;
        event EventHandler<ACLMCompletedEventArgs> UpdateAppCompleted;
        event EventHandler<ACLMProgressChangedEventArgs> UpdateObjProgressChanged;
        event EventHandler<ACLMCompletedEventArgs> UpdateObjCompleted;

        void UpdateAppAsync();
        void UpdateObjAsync();
        void UpdateApp();
        void UpdateObj();
    }

    /// <summary>
    /// Update detection, implemented by ActiveCheckManager and by the detect worker that the config
    /// file names.
    /// </summary>
    public interface IDetect
    {
        event EventHandler<ACLMProgressChangedEventArgs> DetectProgressChanged;
        event EventHandler<ACLMCompletedEventArgs> DetectCompleted;

        void DetectAsync();
        void Detect();
    }

    /// <summary>
    /// The manager's own members: the combined update and detect job, the asset inventory and the
    /// cancellation of each job.
    /// </summary>
    public interface IActiveCheckManager
    {
        event EventHandler<ACLMProgressChangedEventArgs> UpdateAndDetectProgressChanged;
        event EventHandler<ACLMCompletedEventArgs> UpdateAndDetectCompleted;

        void UpdateAndDetectAsync();
        void UpdateAndDetect();
        void HPAssetInventory(string ini, string xmlout);
        void UpdateAppAsyncCancel();
        void UpdateObjAsyncCancel();
        void DetectAsyncCancel();
        void UpdateAndDetectAsyncCancel();
    }
}
