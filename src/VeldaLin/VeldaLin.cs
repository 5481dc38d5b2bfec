/*
 * Declares the contract for a collection component. Callers pick what to collect with a numeric
 * filter and a start time, run a collection into a package path, may cancel it, and get progress
 * and completion notices through registered delegates. The internal callback interface carries the
 * same two notices with matching parameters.
 */
using MbnApi;
using Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests;
using System;
using System.Windows.Forms;
namespace VeldaLin
{
    /// <summary>
    /// Callback prototype for Progress Change
    /// </summary>
    /// <param name="strSrc"></param>
    /// <param name="strDest"></param>
    public delegate void CallbackProgress(string strSrc, string strDest);
    /// <summary>
    /// Callback prototype for Completion
    /// </summary>
    /// <param name="strPackagePath"></param>
    /// <param name="uiCollected"></param>
    public delegate void CallbackComplete(string strPackagePath, uint uiCollected);
    public interface IVeldaLin
    {
        void SetObjectsToCollect(uint uiFilter);
        uint GetObjectsToCollect();
        void SetStartTime(DateTime time);
        DateTime GetStartTime();
        bool Collect(string sPackagePathName);
        bool CancelCollection();
        void RegisterDelegateProgressCallback(CallbackProgress delProgress);
        void RegisterDelegateCompletionCallback(CallbackComplete delCompletion);
        void Cleanup();
        void KeepLoggingChange();
        void CleanLogFiles();
    };

    /// <summary>
    /// Each method has the same parameters as the matching delegate above, so an implementation's
    /// methods can be assigned to CallbackProgress and CallbackComplete directly.
    /// </summary>
    internal interface ICallback
    {
        void OnProgress(string strSrc, string strDest);
        void OnCompletion(string strPackagePath, uint uiCollected);
    }

}
