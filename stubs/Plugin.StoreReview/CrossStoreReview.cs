// Stand-in for Plugin.StoreReview, the app store's review prompt, which NuGet does not serve.
// Only the members that NorsaDex calls: the prompt is shown as one line on the console.
using System;

namespace Plugin.StoreReview
{
    public class CrossStoreReview
    {
        public static CrossStoreReview Current { get; } = new CrossStoreReview();

        public void RequestReview(bool testMode)
        {
            Console.WriteLine($"store: review prompt shown{(testMode ? " (test mode)" : "")}");
        }
    }
}
