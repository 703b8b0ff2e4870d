/*
 * Turns a platform biometric prompt into an awaitable result and keeps a username and password in
 * the device's secure storage. DoBiometricsCheck creates a pending task and asks the subclass to
 * run the prompt; the subclass reports back through OnBiometricsCheckSucceeded or
 * OnBiometricsCheckCancelled, which complete that task with true or false. Login details are saved
 * field by field, with a null field removing its key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace NorsaDex.Managers
{
    public abstract class BiometricsManager
    {
        public static BiometricsManager Instance => ApplicationManager.Shared.BiometricsManager;
        
        private TaskCompletionSource<bool> BiometricsCheckTaskCompletionSource { get; set; }

        public Task<bool> DoBiometricsCheck()
        {
            // The source must exist before the check starts because a subclass may call back
            // synchronously; a new check replaces any pending source, so an earlier unfinished
            // task is no longer completed by the callbacks.
            BiometricsCheckTaskCompletionSource = new TaskCompletionSource<bool>();
            
            PerformBiometricsCheck();

            return BiometricsCheckTaskCompletionSource.Task;
        }

        public void OnBiometricsCheckSucceeded()
        {
            // Completion clears the source before it completes the task, so a second success or
            // cancel callback is ignored rather than throwing from SetResult, and a check that the
            // caller starts again from its continuation keeps its own source.
            var source = BiometricsCheckTaskCompletionSource;
            BiometricsCheckTaskCompletionSource = null;
            source?.SetResult(true);
        }

        public void OnBiometricsCheckCancelled()
        {
            var source = BiometricsCheckTaskCompletionSource;
            BiometricsCheckTaskCompletionSource = null;
            source?.SetResult(false);
        }
        
        public async Task<BiometricsLoginInfo> GetLoginInfo()
        {
            var loginInfo = new BiometricsLoginInfo();
            // A key that was never stored, or was removed, reads back as null.
            loginInfo.Username = await SecureStorage.GetAsync(StorageKeys.Username);
            loginInfo.Password = await SecureStorage.GetAsync(StorageKeys.Password);
            return loginInfo;
        }

        public async Task SaveLoginInfo(BiometricsLoginInfo info)
        {
            await SaveOrClearInfo(StorageKeys.Username, info.Username);
            await SaveOrClearInfo(StorageKeys.Password, info.Password);
        }

        public async Task ClearLoginInfo()
        {
            // A default struct has both fields null, so this removes both keys instead of storing
            // empty strings.
            await SaveLoginInfo(new BiometricsLoginInfo());
        }
        
        private async Task SaveOrClearInfo(string key, string value)
        {
            // SecureStorage.Remove is synchronous, so only the set branch is awaited.
            if (value == null)
            {
                SecureStorage.Remove(key);
            }
            else
            {
                await SecureStorage.SetAsync(key, value);
            }
        }

        #region Subclass

        private static class StorageKeys
        {
            public static string Username => "BiometricsManager.AuthenticationId";
            public static string Password => "BiometricsManager.CompanyId";
        }

        public struct BiometricsLoginInfo
        {
            public string Username;
            public string Password;
        }
        
        #endregion

        public abstract bool SupportsBiometrics { get; }

        public abstract string CheckEligibility { get; }

        public abstract bool CheckHasPermission { get; }
        
        protected abstract void PerformBiometricsCheck(); // calls On*BiometricsCheck methods, where subclasses are implemented
    }
}
