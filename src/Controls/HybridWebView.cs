/*
 * A WebView that forwards page messages to a registered bridge API and runs script commands that
 * the API sends back to the page.
 */
using Xamarin.Forms;

namespace NorsaDex.Controls
{
    public interface IBridgeExecutor
    {
        void ExecuteCommand(string command);
    }

	public interface IBridgeAPI
	{
		IBridgeExecutor BridgeExecutor { get; set; }

		void InvokeAction(string data);
	}

	public class HybridWebView : WebView, IBridgeExecutor
	{
		IBridgeAPI _bridgeAPI;

		public void RegisterAPI (IBridgeAPI bridgeAPI)
		{
			// Links both ways: after this, the API can call back through its BridgeExecutor.
			_bridgeAPI = bridgeAPI;
			_bridgeAPI.BridgeExecutor = this;
		}

		public void Cleanup ()
		{
			// Clears only this side, so InvokeAction becomes a no-op; the API's BridgeExecutor
			// still refers to this view.
			_bridgeAPI = null;
		}

		public void InvokeAction (string data)
		{
			if (_bridgeAPI == null) {
				return;
			}

			if (data == null) {
				return;
			}

			_bridgeAPI.InvokeAction (data);
		}

        void IBridgeExecutor.ExecuteCommand(string command)
		{
			// The returned task is not awaited, so the script's result and errors do not reach the
			// caller.
			EvaluateJavaScriptAsync(command);
		}
    }
}
