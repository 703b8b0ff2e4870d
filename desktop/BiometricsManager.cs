using NorsaDex.Stubs;

namespace NorsaDex.Desktop
{
    /// <summary>
    /// The check is the device's biometrics prompt.
    /// </summary>
    public class BiometricsManager : Managers.BiometricsManager
    {
        public override bool SupportsBiometrics => true;

        /// <summary>
        /// Null: nothing stands against the check.
        /// </summary>
        public override string CheckEligibility => null;

        public override bool CheckHasPermission => true;

        protected override async void PerformBiometricsCheck()
        {
            if (await ConsolePlatform.Current.AskAsync("Confirm it is you with your fingerprint?"))
                OnBiometricsCheckSucceeded();
            else
                OnBiometricsCheckCancelled();
        }
    }
}
